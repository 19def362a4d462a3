/*
 * Connects a bow through the helper and checks the speed reported for one valid shot packet.
 */
using BelraLio;
using UnityEngine;
using Xunit;

namespace BelraLio.Tests
{
    public class FacadeTests : EngineTest
    {
        [Fact]
        public void ConnectsABowThroughTheFacadeAndReportsItsShot()
        {
            var (helper, bow) = ConnectBow();
            float speed = 0;
            helper.OnShooting += s => speed = s;
            // The last byte follows the same byte-sum checksum rule as the shot builder, and the
            // speed must match 96.8 to one decimal place.
            bow.Send(0x5B, 1, 5, 5, (byte)(0x5B + 1 + 5 + 5));
            EngineStandIn.RunFrames(5);
            Assert.Equal(96.8f, speed, 1);
        }
    }
}
