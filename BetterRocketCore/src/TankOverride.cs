/*
 * Immutable record pairing a part id with a fixed dry mass, both set once by the constructor.
 */
using BetterRocket.Numerics;

namespace BetterRocket.Core {
    public sealed class TankOverride {
        public uint PartId { get; }
        public double FixedDryMass { get; }

        public TankOverride(uint partId, double fixedDryMass) {
            PartId = partId;
            FixedDryMass = fixedDryMass;
        }
    }
}
