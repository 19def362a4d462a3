// Stand-in for a bow's sensor firmware: encodes what a real bow measures in a pose into the
// 27-byte 9-axis notify packet the SDK reads (Axis9Handler_SDK): bytes 1-4 the time stamp
// (minute, second, milliseconds high and low), 7-12 the accelerometer, 13-18 the gyroscope,
// 19-24 the magnetometer, each three 16-bit values high byte first, in the device's axes as the
// SDK's byte indices map them (gyr and acc (-3, -2, -1), mag (3, 2, -1)).
using System;
using UnityEngine;

namespace Stubs
{
    public static class NineAxisPacket
    {
        /// <summary>The earth's field in the identity pose's frame, in raw magnetometer units.</summary>
        public static readonly Vector3 MagneticField = new Vector3(-1, 2, 0).normalized * 3000;

        /// <summary>
        /// A packet of a bow in <paramref name="pose"/>, turning at <paramref name="gyrDegPerSec"/>
        /// in its own axes, at <paramref name="timeMs"/> since the hour; the gravity and field read
        /// in the device's axes; <paramref name="accBias"/> (in g) is added to the accelerometer.
        /// </summary>
        public static byte[] Encode(Quaternion pose, Vector3 gyrDegPerSec, int timeMs, Vector3 accBias = default)
        {
            var inverse = Quaternion.Inverse(pose);
            var acc = inverse * new Vector3(0, -1, 0) + accBias;
            var mag = inverse * MagneticField;
            var packet = new byte[27];
            packet[1] = (byte)(timeMs / 60000 % 60);
            packet[2] = (byte)(timeMs / 1000 % 60);
            packet[3] = (byte)(timeMs % 1000 >> 8);
            packet[4] = (byte)(timeMs % 1000 & 0xFF);
            Put(packet, 7, -acc.z * 2048, -acc.y * 2048, -acc.x * 2048);
            Put(packet, 13, -gyrDegPerSec.z * 16.384f, -gyrDegPerSec.y * 16.384f, -gyrDegPerSec.x * 16.384f);
            Put(packet, 19, -mag.z, mag.y, mag.x);
            return packet;
        }

        private static void Put(byte[] packet, int offset, params float[] values)
        {
            foreach (var value in values)
            {
                var s = (short)Math.Round(value);
                packet[offset++] = (byte)(s >> 8);
                packet[offset++] = (byte)s;
            }
        }
    }
}
