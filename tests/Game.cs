/*
 * The host's part in the tests, as the start in example/ plays it: loads RiskOfOptions' stand-in and
 * the mod through the chainloader, opens the body catalog, and sets up a lobby or a stage. FreshGame
 * runs each test again in a load context of its own, so every test starts a new game.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using RallaTo;
using RiskOfOptions;
using RoR2;
using RoR2.ContentManagement;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaTo.Tests
{
    static class Game
    {
        public static StringWriter Log { get; private set; }

        public static void Start()
        {
            Console.SetOut(Log = new StringWriter());
            Chainloader.LoadPlugins(new GameObject("BepInEx_Manager"), typeof(ModSettingsManager).Assembly, typeof(RallaToPlugin).Assembly);
            Time.AdvanceFrame();
        }

        public static void OpenCatalog()
        {
            RailgunnerContent.Load();
            BodyCatalog.availability.MakeAvailable();
        }

        public static GameObject BodyPrefab => BodyCatalog.FindBodyPrefab("RailgunnerBody");
        public static GameObject DisplayPrefab => ContentManager.survivorDefs[0].displayPrefab;

        public static ModelSkinController ModelOf(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();

        public static NetworkUser User(bool authority)
        {
            var user = new GameObject("User");
            user.AddComponent<NetworkIdentity>().hasAuthority = authority;
            return user.AddComponent<NetworkUser>();
        }

        /// <summary>
        /// A diorama with a slot for each user holding a display; the display models in slot order.
        /// </summary>
        public static ModelSkinController[] Lobby(params NetworkUser[] users)
        {
            var diorama = new GameObject("Diorama").AddComponent<SurvivorMannequinDioramaController>();
            diorama.mannequinSlots = users.Select(user =>
            {
                var slot = new GameObject("Slot").AddComponent<SurvivorMannequinSlotController>();
                slot.transform.SetParent(diorama.transform);
                slot.networkUser = user;
                Object.Instantiate(DisplayPrefab, slot.transform);
                return slot;
            }).ToArray();
            return diorama.mannequinSlots.Select(slot => slot.GetComponentInChildren<ModelSkinController>()).ToArray();
        }

        /// <summary>
        /// A stage with the body spawned for the local player.
        /// </summary>
        public static GameObject Stage()
        {
            new GameObject("Stage").AddComponent<Stage>();
            var body = Object.Instantiate(BodyPrefab);
            body.GetComponent<NetworkIdentity>().hasAuthority = true;
            return body;
        }

        public static void Frames(int count, float deltaTime = 1 / 60f)
        {
            for (int i = 0; i < count; i++)
                Time.AdvanceFrame(deltaTime);
        }

        public static SkinnedMeshRenderer Renderer(Component model, string name) => model.transform.Find(name).GetComponent<SkinnedMeshRenderer>();
        public static Material Outfit(Component model) => Renderer(model, "mdlRailGunnerMetal").sharedMaterial;
    }

    sealed class FreshGame : AssemblyLoadContext
    {
        static readonly string[] fresh = { "stubs", "RallaTo", "RallaTo.Tests" };

        protected override Assembly Load(AssemblyName name) =>
            fresh.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;

        /// <summary>
        /// In the test as xunit calls it: runs that test again in a fresh load context, in a new
        /// working folder, and returns true. Inside that context: returns false.
        /// </summary>
        public static bool Run(object test, [CallerMemberName] string name = null)
        {
            if (GetLoadContext(typeof(FreshGame).Assembly) != Default)
                return false;
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("rallato").FullName);
            var type = new FreshGame().LoadFromAssemblyName(typeof(FreshGame).Assembly.GetName()).GetType(test.GetType().FullName);
            try
            {
                type.GetMethod(name).Invoke(Activator.CreateInstance(type), null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return true;
        }
    }
}
