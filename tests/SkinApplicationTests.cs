// Jobs 4, 5, 6 and 10: applying the skin in the lobby and in a stage, and another skin after it.
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace RallaTo.Tests
{
    /// <summary>
    /// Each test reruns in a fresh game and checks bones, bone shapes and the colour controller as
    /// skins are switched on models.
    /// </summary>
    public class SkinApplicationTests
    {
        /// <summary>
        /// The three renderers whose bone arrays get the added bones spliced in.
        /// </summary>
        static readonly string[] Renderers = { "mdlRailGunnerBase", "mdlRailGunnerMetal", "mdlRailgunBackpackMesh" };
        /// <summary>
        /// Path from the model to the chest bone, used both for the chest additions and for the arm
        /// bones.
        /// </summary>
        const string Chest = "RailGunnerArmature/ROOT/base/stomach/chest/";

        static Transform[] Bones(Component model, string renderer) => Game.Renderer(model, renderer).bones;

        /// <summary>
        /// Returns the names of the count bones that follow the first bone with the given name. If
        /// no bone has that name, the result is empty.
        /// </summary>
        static string[] After(Transform[] bones, string bone, int count) =>
            bones.SkipWhile(b => b.name != bone).Skip(1).Take(count).Select(b => b.name).ToArray();

        [Fact]
        public void SkinSplicesBonesAndAnotherSkinTakesThemOut()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            Game.OpenCatalog();
            var model = Game.Lobby(Game.User(true))[0];
            // A snapshot of every renderer's bones, used to check that switching skin later
            // restores them exactly.
            var before = Renderers.ToDictionary(name => name, name => Bones(model, name));

            model.ApplySkin(2);

            var pelvisAdditions = model.transform.Find("RailGunnerArmature/ROOT/base/pelvis/PelvisAdditions");
            var chestAdditions = model.transform.Find(Chest + "ChestAdditions");
            foreach (var name in Renderers)
            {
                var bones = Bones(model, name);
                // Every renderer grows by 13 pelvis bones and 23 chest bones.
                Assert.Equal(before[name].Length + 13 + 23, bones.Length);
                // The pelvis additions' whole subtree, root first as GetComponentsInChildren
                // returns it, sits right after satchel1_end.
                Assert.Equal(pelvisAdditions.gameObject.GetComponentsInChildren<Transform>(), bones.SkipWhile(b => b.name != "satchel1_end").Skip(1).Take(13));
                // The chest bones are checked at two spots: seven right after scarf2_end, and the
                // headpiece pair after headwear3_end.
                Assert.Equal(new[] { "ChestAdditions", "scarf1", "scarfEnd", "BG", "BG_end", "headwear", "headwear1" }, After(bones, "scarf2_end", 7));
                Assert.Equal(new[] { "headpiece", "headpiece_end" }, After(bones, "headwear3_end", 2));
            }

            model.ApplySkin(0);

            // Unity's bool conversion is false for destroyed objects, so switching to skin 0 must
            // destroy both addition objects.
            Assert.False(pelvisAdditions);
            Assert.False(chestAdditions);
            foreach (var name in Renderers)
                Assert.Equal(before[name], Bones(model, name));
        }

        [Fact]
        public void RendererWithoutTheAfterBoneIsLeftAlone()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            Game.OpenCatalog();
            var model = Game.Lobby(Game.User(true))[0];
            var backpack = Game.Renderer(model, "mdlRailgunBackpackMesh");
            // Taking out satchel1_end removes the point where the pelvis bones would be spliced
            // in.
            backpack.bones = backpack.bones.Where(bone => bone.name != "satchel1_end").ToArray();
            var count = backpack.bones.Length;

            model.ApplySkin(2);

            // Only the 23 chest bones are added. The pelvis set is skipped rather than placed
            // somewhere else.
            Assert.Equal(count + 23, backpack.bones.Length);
            // The chest splice still follows scarf2_end as usual.
            Assert.Equal(new[] { "scarf2_end", "ChestAdditions" }, After(backpack.bones, "scarf2", 2));
        }

        [Fact]
        public void BonesAreReshapedWhileTheSkinIsOn()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            Game.OpenCatalog();
            var model = Game.ModelOf(Game.Stage()).transform;
            var backpack = model.Find("RailGunnerArmature/ROOT/base/stomach/backpack");
            (Vector3, Vector3)[] Arm(string side) => new[] { "upper_arm", "upper_arm/lower_arm", "upper_arm/lower_arm/hand" }
                .Select(path => model.Find(Chest + $"clavicle.{side}/" + path.Replace("arm", "arm." + side).Replace("hand", "hand." + side)))
                .Select(bone => (bone.localScale, bone.localPosition)).ToArray();

            var skins = model.GetComponent<ModelSkinController>();
            skins.ApplySkin(2);
            // Applying the skin twice must not compound the reshape. The scale stays at 0.813, not
            // 0.813 squared.
            skins.ApplySkin(2);

            foreach (var side in new[] { "l", "r" })
                Assert.Equal(new[] { (new Vector3(1, 0.813f, 1), Vector3.zero), (new Vector3(1, 1.887f, 1), Vector3.zero), (new Vector3(1, 0.652f, 1), Vector3.zero) }, Arm(side));
            Assert.Equal((Vector3.one * 0.7f, new Vector3(0.05f, 0, 0)), (backpack.localScale, backpack.localPosition));

            // Switching away, back, and to the other skin checks that both other skins restore
            // scale one and position zero.
            skins.ApplySkin(0);
            skins.ApplySkin(2);
            skins.ApplySkin(1);

            Assert.All(Arm("l").Concat(Arm("r")).Append((backpack.localScale, backpack.localPosition)), bone => Assert.Equal((Vector3.one, Vector3.zero), bone));
        }

        [Fact]
        public void ColourControllerFollowsTheSkin()
        {
            if (FreshGame.Run(this)) return;
            Game.Start();
            Game.OpenCatalog();
            var lobbyModel = Game.Lobby(Game.User(true))[0];
            var body = Game.Stage();
            var bodyModel = Game.ModelOf(body);

            lobbyModel.ApplySkin(2);
            bodyModel.ApplySkin(2);

            // The controller goes on the display model in the lobby, but on the body object rather
            // than its model in a stage.
            Assert.True(lobbyModel.GetComponent<RaldetecColorController>());
            Assert.True(body.GetComponent<RaldetecColorController>());
            Assert.False(bodyModel.GetComponent<RaldetecColorController>());

            lobbyModel.ApplySkin(1);
            bodyModel.ApplySkin(0);

            Assert.False(lobbyModel.GetComponent<RaldetecColorController>());
            Assert.False(body.GetComponent<RaldetecColorController>());
        }

        [Fact]
        public void DynamicCollidersConnectOnWake()
        {
            if (FreshGame.Run(this)) return;
            // Built by hand with no game started, to test AddDynamicColliders on its own.
            var model = new GameObject("model");
            model.AddComponent<ModelSkinController>();
            GameObject Child(GameObject parent, string name)
            {
                var child = new GameObject(name);
                child.transform.SetParent(parent.transform);
                return child;
            }
            var collider = Child(Child(model, "armature"), "collider").AddComponent<DynamicBoneCollider>();
            var addition = new GameObject("addition");
            // The object is inactive while its components are added, so the colliders are only
            // wired when SetActive(true) wakes it.
            addition.SetActive(false);
            addition.transform.SetParent(model.transform);
            var ownBone = addition.AddComponent<DynamicBone>();
            var childBone = Child(addition, "bone").AddComponent<DynamicBone>();
            // path1 is relative to the addition, with an empty string meaning the addition itself.
            // path2 is relative to the model root. The last two pairs have a missing end and must
            // be passed over.
            addition.AddComponent<AddDynamicColliders>().pathPairs = new List<PathPair>
            {
                new PathPair { path1 = "bone", path2 = "armature/collider" },
                new PathPair { path1 = "", path2 = "armature/collider" },
                new PathPair { path1 = "missing", path2 = "armature/collider" },
                new PathPair { path1 = "bone", path2 = "armature/missing" },
            };

            addition.SetActive(true);

            // Each bone gets the collider exactly once, and the missing pairs add nothing.
            Assert.Equal(new[] { collider }, childBone.m_Colliders);
            Assert.Equal(new[] { collider }, ownBone.m_Colliders);
        }
    }
}
