/*
 * Defines the contract AimHandler uses to drive a sensor handler. It covers packet updates,
 * identity reset, shot notification, gyroscope and magnetometer calibration control and status,
 * and saving or restoring a calibration record. The handler keeps its AimHandler to push rotations
 * back.
 */
using o0.Geometry;

namespace BelraLio
{
    public abstract class AxisBaseHandler
    {
        protected AimHandler m_aimHandler;

        public AxisBaseHandler(AimHandler aimHandler)
        {
            m_aimHandler = aimHandler;
        }

        public abstract void Init();
        public abstract void Update(byte[] bytes);
        public abstract void DoIdentity();
        public abstract void NotifyAxisOnShot();
        public abstract void StartGyrCalibration();
        public abstract void StopGyrCalibration();
        public abstract bool IsGyrCalibrating();
        public abstract float GetGyrProgress();
        public abstract bool IsGyrCompleted();
        public abstract void StartMagCalibration();
        public abstract bool IsMagCompleted();
        public abstract void SaveCalibrateRecord();
        public abstract void ResumeCalibrateRecord(string record);
    }
}
