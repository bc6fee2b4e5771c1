/*
 * Defines the two network messages behind color syncing. SyncColor carries one player's mode,
 * color, rainbow period, rainbow phase and emission power, tagged with the sender's network id. On
 * arrival it finds that player's controller, through the lobby mannequin slots or directly on the
 * in-stage body, and applies the settings. RequestGlobalColorSync carries nothing; it only makes
 * every locally owned controller broadcast its own SyncColor.
 */
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.SurvivorMannequins;
using MwSkinAdditions;
using UnityEngine.UI;
using HG;

namespace RallaTo
{
    public enum ColorMode
    {
        Static,
        Rainbow,
    }
    public class SyncColor : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Creates an empty instance that Deserialize then fills.
        /// </summary>
        public SyncColor()
        {
        }

        public SyncColor(ColorMode colorMode, Color color, NetworkInstanceId instanceId, float rainbowPeriod, float rainbowStopwatch, float emissionPower)
        {
            // The enum travels as an int and is cast back in OnReceived.
            this.colorMode = (int)colorMode;
            this.color = color;
            this.instanceId = instanceId;
            this.rainbowPeriod = rainbowPeriod;
            this.rainbowStopwatch = rainbowStopwatch;
            this.emissionPower = emissionPower;
        }

        public void Serialize(NetworkWriter writer)
        {
            // Deserialize must read in exactly this order, field for field, or every later value
            // would come from the wrong bytes.
            writer.Write(colorMode);
            writer.Write(color);
            writer.Write(instanceId);
            writer.Write(rainbowPeriod);
            writer.Write(rainbowStopwatch);
            writer.Write(emissionPower);
        }

        public void Deserialize(NetworkReader reader)
        {
            colorMode = reader.ReadInt32();
            color = reader.ReadColor();
            instanceId = reader.ReadNetworkId();
            rainbowPeriod = reader.ReadSingle();
            rainbowStopwatch = reader.ReadSingle();
            emissionPower = reader.ReadSingle();
        }

        int colorMode;
        Color color;
        NetworkInstanceId instanceId;
        float rainbowPeriod;
        float rainbowStopwatch;
        float emissionPower;

        public void OnReceived()
        {
            // In the lobby the id names a NetworkUser, so the controller is found under whichever
            // mannequin slot that user holds; a user with no matching slot is ignored.
            if (!Stage.instance && RaldetecColorController.dioramaController)
            {
                var networkUser = RoR2.Util.FindNetworkObject(instanceId).AsValidOrNull()?.GetComponent<NetworkUser>();
                if (networkUser)
                {
                    foreach (var slot in RaldetecColorController.dioramaController.mannequinSlots)
                    {
                        if (slot.networkUser == networkUser)
                        {
                            var controller = slot.GetComponentInChildren<RaldetecColorController>();
                            if (controller)
                            {
                                controller.SyncColorSettings((ColorMode)colorMode, color, rainbowPeriod, rainbowStopwatch, emissionPower);
                            }
                        }
                    }
                }
            }
            else
            {
                // In a stage the id names the character body, which carries the controller itself.
                var controller = RoR2.Util.FindNetworkObject(instanceId).AsValidOrNull()?.GetComponent<RaldetecColorController>();
                if (controller)
                {
                    controller.SyncColorSettings((ColorMode)colorMode, color, rainbowPeriod, rainbowStopwatch, emissionPower);
                }
            }
        }
    }

    public class RequestGlobalColorSync : INetMessage, ISerializableObject
    {
        public RequestGlobalColorSync()
        {
        }

        public void Serialize(NetworkWriter writer)
        {
            // Empty :)
        }

        public void Deserialize(NetworkReader reader)
        {
            // Empty :)
        }

        public void OnReceived()
        {
            // simply force controller to send a message
            RaldetecColorController.InvokeAuthorityColorChanged();
        }
    }
}
