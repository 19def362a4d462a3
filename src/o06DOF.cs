/*
 * Fuses accelerometer and gyroscope samples into an orientation. getSixAxisByBytes decodes a frame
 * into acceleration and per-sample rotation angles, and tranUpdateData passes them to update.
 * update applies the gyroscope rotation, then nudges the result so measured acceleration points
 * toward world down, weighted by how much the sample looks like pure gravity. It also keeps
 * decaying speed and locus, and ResetToInitialRotation clears them. LastMS persists between
 * frames, so frames must arrive in order.
 */
using UnityEngine;

public class o06DOF
{
    /// <summary>
    /// 六轴融合
    /// </summary>
    public class SixAxisFusion
    {
        public Quaternion quaternion = new(0, 0, 0, 1);

        public Vector3 speed = Vector3.zero;
        public Vector3 locus = Vector3.zero;
        public Vector3 rotation = Vector3.zero;


        private Vector3 acceleratorOffset;
        private Vector3 gyroscopeOffset;

        private float gForce;

        private float gyroscopeToDegree;

        private Vector3 previousAccelerator;
        public Vector3 acceleratorGlobal;

        public SixAxisFusion(Vector3 acceleratorOffset, Vector3 gyroscopeOffset, float gForce, float gyroscopeToDegree)
        {
            this.acceleratorOffset = acceleratorOffset;
            this.gyroscopeOffset = gyroscopeOffset;
            this.gForce = gForce;
            this.gyroscopeToDegree = gyroscopeToDegree;
            previousAccelerator = new Vector3(0, -gForce, 0);
            acceleratorGlobal = new Vector3(0, -gForce, 0);
        }

        float overallGVectorCredibility = 0;

        private Quaternion update(Vector3 accelerator, Vector3 gyroscope)
        {
            accelerator += acceleratorOffset;
            gyroscope += gyroscopeOffset;
            // The input is already an angle per sample, applied as Euler angles on the right, i.e.
            // in the sensor's own frame.
            gyroscope *= gyroscopeToDegree;

            Quaternion tempQuaternion = new Quaternion();
            tempQuaternion.eulerAngles = gyroscope;
            quaternion *= tempQuaternion;

            // The result is near 1 when the magnitude matches gForce; with gForce 1 and magnitude
            // 1.0625 it is 1/(1+1) = 0.5. Likewise, an angle of 1 degree gives 0.5 below.
            var accelerationRSensitivity = 1 / (1 +
                                                Mathf.Pow(Mathf.Abs(Mathf.Sqrt(accelerator.sqrMagnitude) - gForce) /
                                                          gForce * 16, 1));
            var accelerationAngleSensitivity =
                1 / (1f + Mathf.Pow((Vector3.Angle(accelerator, tempQuaternion * previousAccelerator)), 1f));

            // Keeps 30% of the previous credibility plus 70% of the new product, so one noisy
            // sample cannot swing the correction fully.
            overallGVectorCredibility = overallGVectorCredibility * 0.3f +
                                        accelerationRSensitivity * accelerationAngleSensitivity * 0.7f;

            acceleratorGlobal = quaternion * accelerator;
            var compensationTarget = new Vector3(0, -1, 0);
            var angleToTarget =
                Vector3.Angle(acceleratorGlobal, compensationTarget);

            // Turns by at most a tenth of the angle to down, in radians, scaled by credibility;
            // for example, 20 degrees at credibility 1 moves about 2 degrees.
            var correctedAccelerator = Vector3.RotateTowards(acceleratorGlobal,
                compensationTarget, angleToTarget / 180f *
                                    Mathf.PI * Mathf.Pow(overallGVectorCredibility, 1) * 0.1f, 1f);

            var tempFromTo = Quaternion.FromToRotation(quaternion * accelerator, correctedAccelerator);

            quaternion = tempFromTo * quaternion;

            previousAccelerator = accelerator;
            rotation = gyroscope;

            // Speed and locus keep 95% of their previous value on each update.
            speed = speed * 0.95f + accelerationNG;
            locus = locus * 0.95f + speed;
            return quaternion;
        }
        
        public void ResetToInitialRotation()
        {
            quaternion = Quaternion.identity;  // 重置为默认朝向
            speed = Vector3.zero;
            locus = Vector3.zero;
            rotation = Vector3.zero;
            previousAccelerator = new Vector3(0, -gForce, 0);
            acceleratorGlobal = new Vector3(0, -gForce, 0);
        
            Debug.Log("重置到初始状态");
        }

        public Quaternion tranUpdateData(SixData sixData)
        {
            return update(sixData.Acc, sixData.Gryo);
        }

        public SixData getSixAxisByBytes(byte[] bytes)
        {
            var min = bytes[16];
            var sec = bytes[17];
            var millis = ToSignedShort(bytes[1], bytes[2]);
            var currentMs = ((min * 60d) + sec) * 1000d + millis;
            // The first frame sets LastMS, so its gap is zero.
            if (LastMS == 0) LastMS = currentMs;
            var timeGapMs = currentMs - LastMS;
            // For example, 59:59.900 gives 3599900 and a following 0:00.100 gives 100, so the gap
            // -3599800 plus an hour is 200 ms.
            if (timeGapMs < 0) timeGapMs += 60 * 60 * 1000d; // the clock's minutes run 0-59


            LastMS = currentMs;
            var TimeGap = timeGapMs / 1000;

            // Raw values span ±32768, mapped to ±16 for acceleration and ±2000 per second for the
            // gyroscope, which is then multiplied by the gap; gyro raw 16384 at 0.01 s gives 10.
            var Ax = (ToSignedShort(bytes[4], bytes[5]) / 32768f) * 16f;
            var Ay = (ToSignedShort(bytes[6], bytes[7]) / 32768f) * 16f;
            var Az = (ToSignedShort(bytes[8], bytes[9]) / 32768f) * 16f;
            var Gx = (ToSignedShort(bytes[10], bytes[11]) / 32768f) * 2000f;
            var Gy = (ToSignedShort(bytes[12], bytes[13]) / 32768f) * 2000f;
            var Gz = (ToSignedShort(bytes[14], bytes[15]) / 32768f) * 2000f;
            var agx = Gx * (float)TimeGap;
            var agy = Gy * (float)TimeGap;
            var agz = Gz * (float)TimeGap;


            return new SixData(new Vector3(Ax, Ay, Az),
                new Vector3(agx, agy, agz), min, sec, millis);
        }

        protected double LastMS = 0;

        private float ToSignedShort(byte b1, byte b2)
        {
            // b1 is the high byte; for example, 0xFF,0xFE gives 65534, read as short -2.
            var temp = (ushort) (b1 * 256 + b2);
            return (short) temp;
        }

        public Vector3 accelerationNG
        {
            get
            {
                // Negating only w gives the inverse of a unit rotation, which brings world gravity
                // into the sensor frame before it is subtracted from the latest acceleration.
                Quaternion tempQuaternion =
                    new Quaternion(quaternion.x, quaternion.y, quaternion.z, -quaternion.w);
                return previousAccelerator - tempQuaternion * new Vector3(0, -gForce, 0);
            }
        }
    }


    public class SixData
    {
        public Vector3 Acc;
        public Vector3 Gryo;

        public int Min;
        public int Sec;
        public float Millis;

        public SixData(Vector3 acc, Vector3 gyro, int min, int sec, float millis)
        {
            Acc = acc;
            Gryo = gyro;
            Min = min;
            Sec = sec;
            Millis = millis;
        }
    }
}
