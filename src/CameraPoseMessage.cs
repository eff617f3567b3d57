/*
 * Carries one body's camera pose between client and server; Deserialize must read the fields in
 * the same order that Serialize writes them.
 */
using UnityEngine;
using UnityEngine.Networking;
namespace StarPointer;
public sealed class CameraPoseMessage : MessageBase
{
    public NetworkInstanceId BodyId;
    public Vector3 Position;
    public Quaternion Rotation;
    public float Fov;

    public override void Serialize(NetworkWriter w)
    {
        w.Write(BodyId); w.Write(Position); w.Write(Rotation); w.Write(Fov);
    }

    public override void Deserialize(NetworkReader r)
    {
        BodyId = r.ReadNetworkId(); Position = r.ReadVector3(); Rotation = r.ReadQuaternion(); Fov = r.ReadSingle();
    }
}
