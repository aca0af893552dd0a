using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles
{
    /// <summary>
    /// What a client tells the host about an impact of a projectile it is
    /// simulating: the hurtbox it hit, if any, and the projectile's position,
    /// contact point, normal, rotation and velocity at that moment.
    /// </summary>
    internal sealed class ImpactReportMessage : MessageBase
    {
        /// <summary>Client-local ID, meaningful only together with the sender's connection.</summary>
        public ushort predictionId;
        /// <summary>Shot this projectile came from.</summary>
        public uint shot;
        /// <summary>Client's simulated age in seconds.</summary>
        public float age;
        /// <summary>
        /// The hurtbox is written only when this flag is set; reader and writer must agree on that
        /// order.
        /// </summary>
        public bool hitHurtBox;
        public HurtBoxReference hurtBox;
        public Vector3 center;
        public Vector3 point;
        public Vector3 normal;
        public Quaternion rotation;
        public Vector3 velocity;

        /// <summary>
        /// Field order is the wire format; changing it requires a ProtocolVersion bump.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.WritePackedUInt32(predictionId);
            writer.WritePackedUInt32(shot);
            writer.Write(age);
            writer.Write(hitHurtBox);
            if (hitHurtBox) hurtBox.Write(writer);
            writer.Write(center);
            writer.Write(point);
            writer.Write(normal);
            writer.Write(rotation);
            writer.Write(velocity);
        }

        public override void Deserialize(NetworkReader reader)
        {
            predictionId = (ushort)reader.ReadPackedUInt32();
            shot = reader.ReadPackedUInt32();
            age = reader.ReadSingle();
            hitHurtBox = reader.ReadBoolean();
            // Reset so a message object reused for a miss keeps no hurtbox from an earlier read.
            hurtBox = default;
            if (hitHurtBox) hurtBox.Read(reader);
            center = reader.ReadVector3();
            point = reader.ReadVector3();
            normal = reader.ReadVector3();
            rotation = reader.ReadQuaternion();
            velocity = reader.ReadVector3();
        }
    }
}
