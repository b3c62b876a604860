/*
 * Builds every railway prefab in code. Each prefab is a GameObject with a persistent ZNetView and
 * a Piece, parented under one inactive container and given box colliders and named child
 * transforms. It is then handed to Jotunn's PieceManager for the Hammer's Railway category.
 * LoadAndRegister does its work once: while the container exists, further calls return at once.
 * Dispose removes each piece that registered and destroys the container, after which
 * LoadAndRegister can build them again.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimRailway.Building;
using ValheimRailway.Rails;
using ValheimRailway.Trains;
using Object = UnityEngine.Object;

namespace ValheimRailway
{
    // Builds the railway pieces in code (plain placeholder shapes, no art) under an inactive
    // container so the prefabs never wake, and registers them as Hammer pieces through Jotunn.
    internal sealed class RailwayAssets : IDisposable
    {
        /// <summary>
        /// Every track runs along local +Z from snap_start at z = 0 to snap_end at z = 4, with
        /// control points at 1.33 and 2.67.
        /// </summary>
        private const float TrackLength = 4f;
        /// <summary>
        /// Rails sit at x = -0.75 and x = +0.75, so they are 1.5 m apart.
        /// </summary>
        private const float GaugeHalfWidth = 0.75f;
        /// <summary>
        /// Holds only the prefab names that PieceManager accepted, so Dispose never removes a piece
        /// this instance did not add.
        /// </summary>
        private readonly List<string> _registered = new List<string>();
        private GameObject _container;
        private int _layer;

        public void LoadAndRegister()
        {
            if (_container != null) return;
            // NameToLayer gives -1 for an unknown layer name; Math.Max turns that into layer 0.
            _layer = Math.Max(0, LayerMask.NameToLayer("piece"));
            _container = new GameObject("VR_PiecePrefabs");
            // The container must exist before the first NewPiece call, which parents each prefab
            // under it.
            _container.SetActive(false);

            Register(NewTrack("VR_TrackStraight", 1), "Railway Track", "A straight 4 m rail.");

            GameObject station = NewTrack("VR_TrackStation", 1);
            // The stop point is mid-track at z = 2.
            station.AddComponent<RailStop>().Configure(Child(station, "stop_point", new Vector3(0f, 0f, TrackLength / 2f)));
            Child(station, "visual_station_stop_post", new Vector3(3.65f, 1f, 2f)).localScale = new Vector3(0.15f, 2f, 0.15f);
            Child(station, "visual_station_stop_board", new Vector3(3.65f, 2.1f, 2f)).localScale = new Vector3(0.1f, 0.5f, 1f);
            Child(station, "visual_station_stop_lamp", new Vector3(3.65f, 2.5f, 2f)).localScale = new Vector3(0.2f, 0.2f, 0.2f);
            // The sign parts stand 3.65 m to the side of the track. Their hitbox is a trigger, so
            // it takes part in no collisions.
            Box(Child(station, "station_call_hitbox", new Vector3(3.65f, 1.2f, 2f)).gameObject, Vector3.zero, new Vector3(0.8f, 2.4f, 1.2f), true);
            Register(station, "Railway Station Track", "A straight 4 m rail where trains stop; call, summon or name the station at its sign.");

            // Four rail pieces per side: each is 1 m long and centred at z = 0.5, 1.5, 2.5 and
            // 3.5.
            GameObject flexible = NewTrack(FlexibleRail.PrefabName, 4);
            for (int index = 0; index < 6; index++)
            {
                // The formula (index + 0.5) * 4 / 6 spaces six sleepers evenly: z = 0.33, 1.0,
                // 1.67, 2.33, 3.0 and 3.67.
                Child(flexible, "visual_sleeper_" + index, new Vector3(0f, 0.02f, (index + 0.5f) * TrackLength / 6f)).localScale = new Vector3(1.9f, 0.08f, 0.25f);
            }
            for (int index = 0; index < 2; index++)
            {
                // Two trestles sit at z = 1 and z = 3. The leg and brace children are bare
                // transforms at the crossbeam's position, with no scale or collider.
                Vector3 position = new Vector3(0f, -0.12f, (index + 0.5f) * TrackLength / 2f);
                Child(flexible, "visual_trestle_" + index + "_crossbeam", position).localScale = new Vector3(1.8f, 0.12f, 0.16f);
                foreach (string part in new[] { "leg_left", "leg_right", "brace_left_to_right", "brace_right_to_left" })
                {
                    Child(flexible, "visual_trestle_" + index + "_" + part, position);
                }
            }
            flexible.AddComponent<FlexibleRail>();
            Register(flexible, "Flexible Railway Track", "Closes a 1.5-7 m gap between two open rail ends.");

            // Unlike NewTrack pieces, the switch gets no WearNTear and no RailSegment.
            GameObject railSwitch = NewPiece("VR_RailSwitch");
            Child(railSwitch, "snap_junction", Vector3.zero);
            Child(railSwitch, "interaction_point", new Vector3(4.2f, 1f, 0f));
            // The collider is 0.9 m tall and centred on a child at y = 0.45, so it spans the
            // ground up to 0.9.
            Box(Child(railSwitch, "switch_stand", new Vector3(4.2f, 0.45f, 0f)).gameObject, Vector3.zero, new Vector3(0.4f, 0.9f, 0.4f));
            Transform lever = Child(railSwitch, "lever_pivot", new Vector3(4.2f, 0.9f, 0f));
            // The handle is centred 0.4 m above the pivot and is 0.8 m tall, so it rises from the
            // pivot. It has no collider.
            Child(lever, "lever_handle", new Vector3(0f, 0.4f, 0f)).localScale = new Vector3(0.08f, 0.8f, 0.08f);
            railSwitch.AddComponent<RailSwitch>().Configure(lever,
                Child(railSwitch, "route_a_indicator", new Vector3(3.95f, 1.5f, 0f)),
                Child(railSwitch, "route_b_indicator", new Vector3(4.45f, 1.5f, 0f)));
            Register(railSwitch, "Railway Switch", "Snap to a junction of one approach and two exits; E selects the route.");

            GameObject platform = NewPiece("VR_RailPlatform");
            // Turns off WearNTear's wear from lacking support, so the car does not decay when
            // nothing holds it up.
            platform.AddComponent<WearNTear>().m_noSupportWear = false;
            Rigidbody body = platform.AddComponent<Rigidbody>();
            // A kinematic body without gravity is moved only by script, not by physics forces.
            body.isKinematic = true;
            body.useGravity = false;
            ZSyncTransform sync = platform.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;
            platform.AddComponent<TrainCar>().ConfigureConstructionOrigin(platform.transform);
            platform.AddComponent<TrainConsist>();
            platform.AddComponent<RailPlatform>();
            // The deck is 4 m long from z = -2 to z = 2, with its top surface at y = 0.5.
            Box(platform, new Vector3(0f, 0.4f, 0f), new Vector3(2.4f, 0.2f, TrackLength));
            // The couplers sit 0.3 m beyond each deck end.
            Child(platform, "coupler_front", new Vector3(0f, 0.4f, 2.3f));
            Child(platform, "coupler_rear", new Vector3(0f, 0.4f, -2.3f));
            Register(platform, "Rail Platform", "A flat rail car; build on its deck and ride it.");

            GameObject stand = NewPiece("VR_TrainControlStand");
            stand.AddComponent<TrainControlStand>();
            Box(stand, new Vector3(0f, 0.55f, 0f), new Vector3(0.6f, 1.1f, 0.4f));
            Register(stand, "Train Control Stand", "Drive the train it is mounted on.");

            GameObject display = NewPiece("VR_TrainDestinationDisplay");
            display.AddComponent<TrainDestinationDisplay>();
            Box(display, new Vector3(0f, 1.2f, 0f), new Vector3(1.8f, 1.6f, 0.1f));
            // The text anchor is placed 0.01 m in front of the board's face, which is at z =
            // -0.05.
            Child(display, "display_text", new Vector3(0f, 1.2f, -0.06f));
            Register(display, "Train Destination Display", "Shows the called destination of its train.");

            GameObject door = NewPiece("VR_TrainDoor");
            // The hinge is at x = -0.78. The solid panel is offset +0.78 inside the leaf, so its
            // 1.56 m width spans door-local x = -0.78 to 0.78, and turning the leaf swings the
            // panel about its edge.
            Transform leaf = Child(door, "door_leaf", new Vector3(-0.78f, 0f, 0f));
            Transform solid = Child(leaf, "solid_door_leaf", new Vector3(0.78f, 0.96f, 0f));
            solid.localScale = new Vector3(1.56f, 1.82f, 0.1f);
            // A unit box on a scaled transform gives a 1.56 × 1.82 × 0.1 collider, covering y =
            // 0.05 to 1.87.
            Box(solid.gameObject, Vector3.zero, Vector3.one);
            door.AddComponent<TrainDoor>().Configure(leaf);
            Register(door, "Train Door", "A hinged door for a train; E opens and closes it.");

            Register(NewLamp("VR_TrainLampInterior", false), "Interior Train Lamp", "A warm lamp for inside a train.");
            Register(NewLamp("VR_TrainLampExterior", true), "Exterior Train Lamp", "A forward headlamp for a train.");

            GameObject ladder = NewPiece("VR_TrainLadder");
            ladder.AddComponent<TrainLadder>();
            Transform ramp = Child(ladder, "ladder_ramp", new Vector3(0f, 0.25f, 0f));
            // A -25° pitch about X raises the +Z end, about 0.25 m higher over the box's 1.2 m
            // length.
            ramp.localRotation = Quaternion.Euler(-25f, 0f, 0f);
            Box(ramp.gameObject, Vector3.zero, new Vector3(0.8f, 0.08f, 1.2f));
            Register(ladder, "Train Ladder", "A ramp for climbing onto a rail car.");
        }

        public void Dispose()
        {
            foreach (string name in _registered) PieceManager.Instance.RemovePiece(name);
            // Clearing the list makes a second Dispose remove nothing.
            _registered.Clear();
            // Destroying the container also destroys every prefab parented under it.
            if (_container != null) Object.Destroy(_container);
            _container = null;
        }

        /// <summary>
        /// Needs the container from LoadAndRegister; before that call _container is null and
        /// SetParent would throw.
        /// </summary>
        private GameObject NewPiece(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.layer = _layer;
            prefab.transform.SetParent(_container.transform, false);
            // A persistent ZNetView makes the game save placed instances of the piece.
            prefab.AddComponent<ZNetView>().m_persistent = true;
            prefab.AddComponent<Piece>();
            return prefab;
        }

        private GameObject NewTrack(string name, int railPieces)
        {
            GameObject track = NewPiece(name);
            track.AddComponent<WearNTear>();
            track.AddComponent<RailSegment>();
            Child(track, "snap_start", Vector3.zero);
            Child(track, "control_start", new Vector3(0f, 0f, TrackLength / 3f));
            Child(track, "control_end", new Vector3(0f, 0f, TrackLength * 2f / 3f));
            Child(track, "snap_end", new Vector3(0f, 0f, TrackLength));
            for (int index = 0; index < railPieces; index++)
            {
                // With 1 piece per side, z = 2 and the rail is 4.16 m long, reaching 0.08 m past
                // each track end so it overlaps its neighbour. With 4 pieces, each 1.04 m rail
                // overlaps the next by 0.04 m.
                float z = (index + 0.5f) * TrackLength / railPieces;
                foreach (string side in new[] { "rail_left", "rail_right" })
                {
                    // Rails are centred at y = 0.12 with a height of 0.12, so each occupies y =
                    // 0.06 to 0.18.
                    Transform rail = Child(track, side, new Vector3(side == "rail_left" ? -GaugeHalfWidth : GaugeHalfWidth, 0.12f, z));
                    rail.localScale = new Vector3(0.1f, 0.12f, TrackLength / railPieces * 1.04f);
                    Box(rail.gameObject, Vector3.zero, Vector3.one);
                }
            }
            return track;
        }

        private GameObject NewLamp(string name, bool exterior)
        {
            GameObject lamp = NewPiece(name);
            Box(lamp, new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
            // An exterior lamp's anchor sits 0.2 m forward of the cube's centre. An interior
            // lamp's anchor sits at y = 0.35, just above the top of the 0.3 m cube.
            Transform anchor = Child(lamp, "light_anchor", exterior ? new Vector3(0f, 0.15f, 0.2f) : new Vector3(0f, 0.35f, 0f));
            lamp.AddComponent<TrainLamp>().Configure(exterior, anchor);
            return lamp;
        }

        private Transform Child(GameObject parent, string name, Vector3 localPosition)
        {
            return Child(parent.transform, name, localPosition);
        }

        private Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            child.layer = _layer;
            // Passing false keeps the given local pose instead of preserving a world position.
            // Scale stays one unless the caller changes the returned transform.
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child.transform;
        }

        private static void Box(GameObject target, Vector3 center, Vector3 size, bool trigger = false)
        {
            // Center and size are in the target's local space, so the target's scale multiplies
            // them.
            BoxCollider box = target.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            box.isTrigger = trigger;
        }

        private void Register(GameObject prefab, string name, string description)
        {
            PieceConfig config = new PieceConfig { Name = name, Description = description, PieceTable = "Hammer", Category = "Railway" };
            // When AddPiece reports failure, only a warning is logged and the name is not
            // recorded.
            if (PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config))) _registered.Add(prefab.name);
            else RailwayLog.Warning("Could not register railway piece " + prefab.name + ".");
        }
    }
}
