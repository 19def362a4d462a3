/*
 * Builds and checks the frames of an authorization handshake. AUTHOR_SendReq derives four bytes
 * from a tick, records them in static _decryptExpected, encrypts them and frames them as 0x5A,
 * four bytes, checksum, 0x5D. AUTHOR_Decrypt checks a reply against that record and sets the
 * static flag that AUTHOR_IsDecrypt reads, and AUTHOR_Encryption clears it. GetResponse answers a
 * received frame with its decrypted payload. All state is static, so one handshake is tracked at a
 * time.
 */
using System;
using System.Text;

public class BluetoothDecryptor
{
    private const int KEY_LENGTH = 12; // 密钥长度
    private static bool _authorizationFlg = false; // 授权标志

    private static readonly byte[] c_abySecretKey = Encoding.ASCII.GetBytes("<SECRET_KEY>");
    private static readonly byte[] _decryptExpected = new byte[4]; // 解密期望值
    private static readonly byte[] _encryptExpected = new byte[4]; // 加密期望值

    /// <summary>
    /// Each byte is mixed with all twelve key bytes in order: XOR, then rotate left one bit.
    /// AUTHOR_ImprovedDecrypt undoes this by rotating right, then XOR with the key bytes in reverse
    /// order.
    /// </summary>
    private static void AUTHOR_ImprovedEncrypt(byte[] data, int offset, int length)
    {
        for (int i = offset; i < offset + length; ++i)
        {
            for (int j = 0; j < KEY_LENGTH; ++j)
            {
                data[i] ^= c_abySecretKey[j];
                // 进行循环左移一位操作
                data[i] = (byte) ((data[i] << 1) | (data[i] >> 7));
            }
        }
    }

    // 对数据进行解密
    public static byte[] AUTHOR_ImprovedDecrypt(byte[] pbyData, uint dwDataLen)
    {
        for (uint i = 0; i < dwDataLen; i++)
        {
            for (int j = KEY_LENGTH - 1; j >= 0; j--)
            {
                pbyData[i] = (byte) ((pbyData[i] >> 1) | (pbyData[i] << 7));
                pbyData[i] ^= c_abySecretKey[j];
            }
        }

        return pbyData;
    }

    public static byte CheckSum(byte[] pbyData, byte byDataLen)
    {
        byte dwTemp = 0;

        // Byte addition wraps, so the result is the sum modulo 256; for example, 0xF0 + 0x20 gives
        // 0x10.
        for (byte i = 0; i < byDataLen; i++) dwTemp += pbyData[i];
        return dwTemp;
    }
    public static byte[] InsertByteAtBeginning(byte[] originalArray, byte newByte)
    {
        // 创建一个新的数组，长度比原始数组大1
        byte[] newArray = new byte[originalArray.Length + 1];

        // 设置新数组的第一个字节为指定的字节
        newArray[0] = newByte;

        // 将原始数组复制到新数组的从索引1开始的位置
        Array.Copy(originalArray, 0, newArray, 1, originalArray.Length);

        return newArray;
    }
    public static byte[] GetResponse(byte[] bytes)
    {
        // Needs at least five input bytes. The payload is copied into a new array first, because
        // decryption works in place.
        byte[] originalArray = { bytes[1],bytes[2],bytes[3],bytes[4]};
        uint dwDataLen = (uint)(originalArray.Length);
        byte[] dayiqiu1 = { bytes[0],bytes[1], bytes[2], bytes[3], bytes[4] };
        byte verificationCode1 = CheckSum(dayiqiu1, (byte)(dayiqiu1.Length));
        byte[] pbyData = AUTHOR_ImprovedDecrypt(originalArray,dwDataLen);
        byte[] dayiqiu2 = InsertByteAtBeginning(pbyData, bytes[0]);
        // This checksum covers the input's first byte plus the decrypted payload, not the 0x5A
        // written at index 0.
        byte verificationCode2 =CheckSum(dayiqiu2, (byte)(dayiqiu2.Length));

        byte[] resultData = new byte[7];
        // 设置第一个字节为 0x5A
        resultData[0] = 0x5A;
        // 复制解密后的数据到resultArray中
        Array.Copy(pbyData, 0, resultData, 1,pbyData.Length);
        // 设置第六个字节是验证码
        resultData[5] = verificationCode2;
        // 设置第七个字节为 0x5D
        resultData[6] = 0x5D;
        
        return resultData;
    }

    private static void AUTHOR_GenerateRandomData(uint dwSeed, byte[] data, int offset, int length)
    {
        for (int i = 0; i < length; i++)
        {
            // Byte i is the low byte of the seed shifted right i times; for example, seed 0x300
            // gives 0x00, 0x80, 0xC0, 0x60.
            data[offset + i] = (byte) (dwSeed & 0xFF);
            dwSeed >>= 1;
        }
    }

    // 判断是否解密成功
    public static bool AUTHOR_IsDecrypt()
    {
        return _authorizationFlg;
    }
    // 对收到的请求授权进行解密判断返回是否解密成功
    public static void AUTHOR_Decrypt(byte[] pbyData)
    {
        byte dwTemp = CheckSum(pbyData, (byte)5); // 索引0-4加起来的总和是第6个字节数据校验和(自动转换byte类型)
        if (dwTemp == pbyData[5])
        {
            Array.Copy(pbyData, 1, _encryptExpected, 0, 4);
            // The reply's bytes 1-4 are compared unencrypted with the values recorded by
            // AUTHOR_SendReq, so that call must come first. A failed check leaves the flag
            // unchanged.
            if (BitConverter.ToUInt32(pbyData, 1) == BitConverter.ToUInt32(_decryptExpected, 0))
            {
                _authorizationFlg =true;
            }
        }
    }
    // 加密算法确认方法
    public static void AUTHOR_Encryption()
    {
        _authorizationFlg = false;
    }
    // 发出请求授权命令,从外部传入tick值
    public static byte[] AUTHOR_SendReq(uint dwTick)
    {
     
        byte[] pbyData = new byte[7];
    
        // 构造发送的命令
        pbyData[0] = 0x5a;
        AUTHOR_GenerateRandomData(dwTick, pbyData, 1, 4);
        Array.Copy(pbyData, 1, _decryptExpected, 0, 4);
        AUTHOR_ImprovedEncrypt(pbyData, 1, 4);
        pbyData[5] = CheckSum(pbyData, 5); // 索引0-4加起来的总和是第6个字节数据校验和(自动转换byte类型)
        pbyData[6] = 0x5d;

        return pbyData;
    }

}
