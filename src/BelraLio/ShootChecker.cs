/*
 * Turns infrared shot packets into arrow speeds: a repeated shot number is dropped, two timing
 * bytes give the real arrow's speed, which is rescaled to game speed, and only a matching checksum
 * gets a reply, though every new shot reaches the aim and shooting listeners.
 */
using System.Linq;
using System.Runtime;
using UnityEngine;

namespace BelraLio
{
    /// <summary>
    /// 射击速度信息提取封装
    /// 将红外射击数据解析为实体箭速度和游戏箭速度
    /// 按射击序号去重
    /// </summary>
    public class ShootChecker : MonoBehaviour
    {
        public ValsaNiaHelper valsaNiaHelper;
        
        /// <summary>
        /// -1 never equals a byte value, so the first packet always passes.
        /// </summary>
        private int _lastShootID = -1;

        public float gameArrowSpeed;

        public float gameArrowWeight = 20f;
        public float solidArrowWeight = 75f;

        public void OnInfraredDataReceived(byte[] bytes)
        {
            int shootID = bytes[1];

            if (shootID == _lastShootID) return;
            _lastShootID = shootID;
            
            // Each byte counts 0.1 ms; 25 and 25 give t0 = 5 ms.
            float t = bytes[2] * 0.1f; 
            float t1 = bytes[3] * 0.1f; 
            float t0 =  t + t1;

            // The low byte of the sum of bytes 0–3 must equal byte 4.
            bool check = (bytes.Take(4).Aggregate((byte)0, (v, b) => (byte)(v + b)) & 0xFF) == bytes[4];
                        
            const float arrowLength = 0.05f;
            // 0.05 m over 5 ms gives 10 m/s.
            float arrowSpeed = arrowLength / (t0/1000f);
            // Keeps kinetic energy equal across the two weights: 10 m/s × √(75/20) ≈ 19.4 m/s.
            gameArrowSpeed = Mathf.Sqrt((arrowSpeed * arrowSpeed) * solidArrowWeight / gameArrowWeight);
            

            string log = $"序号{shootID}，时区1：{t}毫秒，时区2：{t1}毫秒，校验：{check}，实体箭速度：{arrowSpeed}m/s，游戏箭速度：{gameArrowSpeed}m/s";

            ValsaNiaLogger.Log(this, log);

            if (check)
            {
                valsaNiaHelper.bluetoothAim.ReplyInfraredShoot();
            }

            // This runs even when the checksum fails.
            valsaNiaHelper.aimHandler.NotifyAxisOnShot();  // 瞄准器 - 射击信号

            valsaNiaHelper.InvokeOnShooting(gameArrowSpeed);
        }
    }
}
