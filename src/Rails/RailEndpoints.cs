/*
 * Defines a two-value endpoint selector and an immutable pose of position, rotation and tangent.
 */
using UnityEngine;
namespace ValheimRailway.Rails{
public enum RailEndpoint{Start,End}
/// <summary>
/// The constructor stores the tangent as given, without normalizing it or checking it against the
/// rotation.
/// </summary>
public readonly struct RailPose{public RailPose(Vector3 position,Quaternion rotation,Vector3 tangent){Position=position;Rotation=rotation;Tangent=tangent;}public Vector3 Position{get;}public Quaternion Rotation{get;}public Vector3 Tangent{get;}}
}
