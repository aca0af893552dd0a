/*
 * Carries the hits that the owning client saw for one attack to the host as a UNet message.
 * Deserialize reads fields in exactly the order Serialize writes them: the identifiers, the shot
 * age, the attack kind and key, then a count followed by that many hit records.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ClientPredictedProjectiles
{
    /// <summary>Hits the owner saw for one attack, stamped with the shot's age.</summary>
    sealed class AttackReportMessage : MessageBase
    {
        public readonly List<HitRecord> hits = new List<HitRecord>();

        // which shot this belongs to
        public ushort predictionId;
        public uint shot;

        /// <summary>
        /// The shot's age when the attack happened; the host compares it with the age of its own
        /// copy.
        /// </summary>
        public float age;
        public AttackKind kind;
        public int key;

        public override void Serialize(NetworkWriter writer)
        {
            // The id is widened to a packed 32-bit value here, and Deserialize narrows it back to
            // ushort.
            writer.WritePackedUInt32(predictionId);
            writer.WritePackedUInt32(shot);
            writer.Write(age);
            writer.Write((byte)kind);
            writer.Write(key);
            writer.WritePackedUInt32((uint)hits.Count);
            foreach (HitRecord hit in hits)
            {
                hit.hurtBox.Write(writer);
                writer.Write(hit.localPosition);
                writer.Write(hit.direction);
                writer.Write(hit.hitOrigin);
                writer.Write(hit.distanceSqr);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            predictionId = (ushort)reader.ReadPackedUInt32();
            shot = reader.ReadPackedUInt32();
            age = reader.ReadSingle();
            kind = (AttackKind)reader.ReadByte();
            key = reader.ReadInt32();
            // At most 256 records are read, so a stated count of 1000 gives 256. The list is
            // cleared first so that a reused message holds only this report's hits.
            int count = (int)System.Math.Min(reader.ReadPackedUInt32(), 256u);
            hits.Clear();
            for (int i = 0; i < count; i++)
            {
                HitRecord hit = default;
                hit.hurtBox.Read(reader);
                hit.localPosition = reader.ReadVector3();
                hit.direction = reader.ReadVector3();
                hit.hitOrigin = reader.ReadVector3();
                hit.distanceSqr = reader.ReadSingle();
                hits.Add(hit);
            }
        }
    }
}
