/*
 * Declares the contract that axis handlers implement: initialization, per-packet Update, identity
 * reset, shot notification, and control of gyro and magnetometer calibration together with saving
 * and restoring the record.
 */
namespace BelraLio
{
    public abstract class AxisBaseHandler_SDK
    {
        public AxisBaseHandler_SDK(AimHandler_SDK aimHandler)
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
        #region 成员变量

        /// <summary>
        /// Set by the constructor; subclasses use it to push rotations and to reach the connection
        /// and network helpers.
        /// </summary>
        protected AimHandler_SDK m_aimHandler;

        #endregion
    }
}
