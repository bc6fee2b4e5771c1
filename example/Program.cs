// The start. The mod runs when the game loads it through BepInEx; neither runs here, so this does the
// host's part with the stand-ins in stubs/: it loads RiskOfOptions' stand-in and RallaTo through the
// chainloader, makes the body catalog available, sets up a lobby and then a stage, applies the skin
// in each and prints what it sees. The mod's own log lines show on the console as they come.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RallaTo;
using RiskOfOptions;
using RoR2;
using RoR2.ContentManagement;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

Chainloader.LoadPlugins(new GameObject("BepInEx_Manager"), typeof(ModSettingsManager).Assembly, typeof(RallaToPlugin).Assembly);
Time.AdvanceFrame();

var language = new Language();
language.LoadStrings();
RailgunnerContent.Load();
BodyCatalog.availability.MakeAvailable();

var bodyPrefab = BodyCatalog.FindBodyPrefab("RailgunnerBody");
var displayPrefab = ContentManager.survivorDefs.First(survivor => survivor.bodyPrefab == bodyPrefab).displayPrefab;
Console.WriteLine($"Body model skins: {Skins(bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>())}");
Console.WriteLine($"Display skins: {Skins(displayPrefab.GetComponentInChildren<ModelSkinController>())}");
Console.WriteLine($"JALLANOR_SKIN_DEFRALLATO_NAME: {language.GetLocalizedStringByToken("JALLANOR_SKIN_DEFRALLATO_NAME")}");

// The lobby: a diorama with a slot for the local player, holding the survivor's display.
var diorama = new GameObject("Diorama").AddComponent<SurvivorMannequinDioramaController>();
var localUser = NewUser("LocalUser", authority: true);
var otherUser = NewUser("OtherUser", authority: false);
diorama.mannequinSlots = new[] { Slot(localUser), Slot(otherUser) };
var lobbyModel = diorama.mannequinSlots[0].GetComponentInChildren<ModelSkinController>();
lobbyModel.ApplySkin(2);
Frames(3);
Report("Lobby, local player", lobbyModel.gameObject, lobbyModel.gameObject);

// A second player's display takes the colours that player's SyncColor carries.
var otherModel = diorama.mannequinSlots[1].GetComponentInChildren<ModelSkinController>();
otherModel.ApplySkin(2);
Frames(1);
new SyncColor(ColorMode.Static, new Color(0.2f, 0.6f, 1f), otherUser.netIdentity.netId, 20, 0, 3).Send(NetworkDestination.Clients);
Frames(1);
Console.WriteLine($"Lobby, second player's outfit: {Outfit(otherModel.gameObject)}");
Object.Destroy(diorama.gameObject);

// The stage: the body spawned for the local player, who has authority over it.
new GameObject("Stage").AddComponent<Stage>();
var body = Object.Instantiate(bodyPrefab);
body.GetComponent<NetworkIdentity>().hasAuthority = true;
var bodyModel = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
bodyModel.ApplySkin(2);
Frames(3);
Report("Stage", body, bodyModel.gameObject);

// Rainbow Mode through the settings menu; the colour walks the gradient as frames pass.
var rainbowMode = ModSettingsManager.Mods["com.Jallanor.RallaTo"].Options.First(option => option.ConfigEntry.Key == "Rainbow Mode");
rainbowMode.SetValue(true);
for (int second = 1; second <= 3; second++)
{
    Frames(60);
    Console.WriteLine($"Stage, rainbow after {second} s: {Outfit(bodyModel.gameObject)}");
}
rainbowMode.SetValue(false);

bodyModel.ApplySkin(0);
Frames(1);
Report("Stage after skin 0", body, bodyModel.gameObject);

static string Skins(ModelSkinController controller) => string.Join(", ", controller.skins.Select(skin => skin.name));

static NetworkUser NewUser(string name, bool authority)
{
    var user = new GameObject(name);
    user.AddComponent<NetworkIdentity>().hasAuthority = authority;
    return user.AddComponent<NetworkUser>();
}

SurvivorMannequinSlotController Slot(NetworkUser user)
{
    var slot = new GameObject("Slot " + user.name).AddComponent<SurvivorMannequinSlotController>();
    slot.transform.SetParent(diorama.transform);
    slot.networkUser = user;
    Object.Instantiate(displayPrefab, slot.transform);
    return slot;
}

static void Frames(int count)
{
    for (int i = 0; i < count; i++)
        Time.AdvanceFrame();
}

static string Outfit(GameObject model)
{
    var material = model.transform.Find("mdlRailGunnerMetal").GetComponent<Renderer>().sharedMaterial;
    return $"_EmColor {material.GetColor("_EmColor")}, _EmPower {material.GetFloat("_EmPower")}";
}

static void Report(string where, GameObject eventBody, GameObject model)
{
    var renderers = new[] { "mdlRailGunnerBase", "mdlRailGunnerMetal", "mdlRailgunBackpackMesh" }.Select(name => model.transform.Find(name).GetComponent<SkinnedMeshRenderer>()).ToArray();
    var outfit = renderers[1];
    var satchel = Array.FindIndex(outfit.bones, bone => bone.name == "satchel1_end");
    var chest = "RailGunnerArmature/ROOT/base/stomach/chest/";
    Console.WriteLine($"{where}:");
    Console.WriteLine($"  bones of base, outfit, backpack: {string.Join(", ", renderers.Select(renderer => renderer.bones.Length))}");
    Console.WriteLine($"  outfit bones after satchel1_end: {string.Join(" ", outfit.bones.Skip(satchel + 1).Take(14).Select(bone => bone.name))}");
    Console.WriteLine($"  upper_arm.l scale {model.transform.Find(chest + "clavicle.l/upper_arm.l").localScale}, backpack scale {model.transform.Find("RailGunnerArmature/ROOT/base/stomach/backpack").localScale}");
    Console.WriteLine($"  colour controller: {(eventBody.GetComponent<RaldetecColorController>() ? "yes" : "no")}; outfit: {Outfit(model)}");
}
