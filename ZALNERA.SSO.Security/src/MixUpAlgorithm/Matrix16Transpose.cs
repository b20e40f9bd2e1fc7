/*
 * Packs a ciphertext with its key and IV into a length-prefixed buffer, pads it to whole 16-byte
 * blocks, and rotates each block as a 4×4 grid. The number of quarter turns per block comes from
 * one mix-up code byte. The layout is a 2-byte token length, then 1-byte key, IV and block-size
 * fields, then the key, token and IV bytes, then zero padding. Encrypt needs Key and IV set first;
 * Decrypt undoes the rotations and then parses the headers to refill Key, IV and the token, which
 * callers read afterwards. Instances keep this state between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace ZALNERA.SSO.Security.MixUpAlgorithm
{
    /// <summary>
    /// 16*16矩阵分块混淆算法
    /// </summary>
    public class Matrix16Transpose : MixUpAlgorithm
    {
        private const int TOKEN_HEADER_LENGTH = 2;
        private const int KEY_HEADER_LENGTH = 1;
        private const int IV_HEADER_LENGTH = 1;
        private const int MATRIX_HEADER_LENGTH = 1;

        /// <summary>
        /// Fixed-width encoded length fields, filled by ComputeLength before packing.
        /// </summary>
        private Dictionary<MatrixTypes, byte[]> _headers;
        /// <summary>
        /// Raw KEY, IV and TOKEN bytes; the Key and IV getters read straight from here and throw
        /// KeyNotFoundException if never assigned.
        /// </summary>
        private Dictionary<MatrixTypes, byte[]> _contents;
        
        public override byte[] Key
        {
            get
            {
                return this._contents[MatrixTypes.KEY];
            }
            set
            {
                this._contents[MatrixTypes.KEY] = value;
            }
        }

        public override byte[] IV
        {
            get
            {
                return this._contents[MatrixTypes.IV];
            }
            set { this._contents[MatrixTypes.IV] = value; }
        }

        //需外部传入
        private byte[] _mixUpCode;

        /// <summary>
        /// Must hold at least one byte per 16-byte block handled by Encrypt or Decrypt, otherwise
        /// indexing it throws.
        /// </summary>
        public override byte[] MixUpCode
        {
            get { return this._mixUpCode; }
            set { this._mixUpCode = value; }
        }

        private bool _hasSeparated = false;

        public Matrix16Transpose(byte[] mixUpCode)
        {
            this._headers = new Dictionary<MatrixTypes, byte[]>();
            this._contents = new Dictionary<MatrixTypes, byte[]>();
            this.MixUpCode = mixUpCode;
        }

        public override byte[] Encrypt(byte[] buffer, object context = null)
        {
            // The token must be stored before ComputeLength, which writes its length into the
            // header.
            this._contents[MatrixTypes.TOKEN] = buffer;
            this.ComputeLength();
            byte[] newBuffer = this.CreatNewDataBytes();
            byte[] outBuffer = new byte[newBuffer.Length];

            int codeIndex = 0;

            // Example: a 24-byte ciphertext with a 24-byte key and an 8-byte IV gives 5 + 24 + 24
            // + 8 = 61 bytes, padded to 64. The four blocks use code bytes 0 to 3.
            for (int blockIndex = 0; blockIndex < newBuffer.Length; blockIndex += 16)
            {
                byte factor = this.MixUpCode[codeIndex];
                int direction = this.ComputeEncryptDirection(factor);
                byte[] dataBlock = new byte[16];
                Array.Copy(newBuffer, blockIndex, dataBlock, 0, 16);
                // Each block is rotated in a copy and written back at the same offset, so
                // outBuffer has the padded buffer's length.
                this.Transpose(dataBlock, direction);
                Array.Copy(dataBlock, 0, outBuffer, blockIndex, 16);
                codeIndex++;
            }
            return outBuffer;
        }

        public override byte[] Decrypt(byte[] buffer, object context = null)
        {
            byte[] outBuffer = new byte[buffer.Length];
            int codeIndex = 0;
            // The buffer length must be a whole multiple of 16, or copying the last block throws.
            for (int blockIndex = 0; blockIndex < buffer.Length; blockIndex += 16)
            {
                byte factor = this.MixUpCode[codeIndex];
                // For the same code byte, the decrypt turns plus the encrypt turns always make
                // four, a full circle, so each block returns to its packed form.
                int direction = this.ComputeDecryptDirection(factor);
                byte[] dataBlock = new byte[16];
                Array.Copy(buffer, blockIndex, dataBlock, 0, 16);
                this.Transpose(dataBlock, direction);
                Array.Copy(dataBlock, 0, outBuffer, blockIndex, 16);
                codeIndex++;
            }

            //对数据体进行分解
            this.ComputeLength(outBuffer);
            // Padding beyond the three sections is ignored; only the bytes counted by the headers
            // are copied out.
            return this._contents[MatrixTypes.TOKEN];
        }

        #region - 私有函数 -
        /// <summary>
        /// Each pass turns the block a quarter turn counterclockwise: new cell (r, c) takes old
        /// cell (c, 3 − r), so the old top-right byte at index 3 moves to index 0. Four passes
        /// restore the block, and zero passes leave it unchanged.
        /// </summary>
        private void Transpose(byte[] block, int direction)
        {
            for (int i = 0; i < direction; i++)
            {
                // Reading from a clone stops cells already written in this pass from being read as
                // input.
                byte[] origin = (byte[])block.Clone();
                int originRow = 3;

                for (int column = 0; column < 4; column++)
                {
                    for (int newRow = 0; newRow < 4; newRow++)
                    {
                        block[newRow * 4 + column] = origin[column * 4 + (originRow - newRow)];
                    }
                    
                }
            }
        }

        /// <summary>
        /// Example: 0x37 has high nibble 3 and an odd low nibble, giving 3 turns. 0x24 has high
        /// nibble 2 and an even low nibble, giving 4 − 2 = 2 turns. Results range from 0 to 4.
        /// </summary>
        private int ComputeEncryptDirection(byte factor)
        {
            int high = (factor & 0xF0) >> 4;//取高4位
            int low = factor & 0x0F;//取低4位
            int d1 = high % 4;//取高4位模4
            int d2 = low % 2;//取低4位模2
            if (d2 == 1)
            {
                return d1;
            }
            else
                return 4 - d1;
        }

        /// <summary>
        /// Mirrors the encrypt rule with the parity test reversed. It gives 1 turn for 0x37 and 2
        /// for 0x24, each adding up to 4 with the encrypt turns.
        /// </summary>
        private int ComputeDecryptDirection(byte factor)
        {
            int high = (factor & 0xF0) >> 4;//取高4位
            int low = factor & 0x0F;//取低4位
            int d1 = high % 4;//取高4位模4
            int d2 = low % 2;//取低4位模2
            if (d2 == 0)
            {
                return d1;
            }
            else
                return 4 - d1;
        }


        /// <summary>
        /// Header values depend on Key, IV and the token already being in _contents; the block-size
        /// field always records 16.
        /// </summary>
        private void ComputeLength()
        {
            int length = this.ComputeTokenLength();//分析数据体
            this.SetHeader(MatrixTypes.TOKEN, length);//保存数值

            length = this.ComputeKeyLength();//分析密钥
            this.SetHeader(MatrixTypes.KEY, length);//保存数值

            length = this.ComputeIVLength();//分析初始向量
            this.SetHeader(MatrixTypes.IV, length);//保存数值

            length = 16;//矩阵为16*16
            this.SetHeader(MatrixTypes.MATRIX, length);
        }

        /// <summary>
        /// Reads the headers at offset 0–1 (token length), 2 (key), 3 (IV) and 4 (block size). The
        /// body starts at offset 5 with key, token and IV in that order, which differs from the
        /// header order.
        /// </summary>
        private void ComputeLength(byte[] decryptData)
        {
            byte[] buffer = null;

            buffer = new byte[TOKEN_HEADER_LENGTH];//数据体
            Array.Copy(decryptData, 0, buffer, 0, buffer.Length);
            int tokenLength = GeneralConverter.ToInt32(buffer);

            buffer = new byte[KEY_HEADER_LENGTH];//密钥
            Array.Copy(decryptData, TOKEN_HEADER_LENGTH, buffer, 0, buffer.Length);
            int keyLength = GeneralConverter.ToInt32(buffer);

            buffer = new byte[IV_HEADER_LENGTH];//初始向量
            Array.Copy(decryptData, TOKEN_HEADER_LENGTH + KEY_HEADER_LENGTH, buffer, 0, buffer.Length);
            int ivLength = GeneralConverter.ToInt32(buffer);

            buffer = new byte[MATRIX_HEADER_LENGTH];//矩阵尺寸
            Array.Copy(decryptData, TOKEN_HEADER_LENGTH + KEY_HEADER_LENGTH + IV_HEADER_LENGTH, buffer, 0, buffer.Length);
            int matrixLength = GeneralConverter.ToInt32(buffer);

            //分割KEY
            buffer = new byte[keyLength];
            Array.Copy(decryptData, KEY_HEADER_LENGTH + IV_HEADER_LENGTH +
                MATRIX_HEADER_LENGTH + TOKEN_HEADER_LENGTH, buffer, 0, buffer.Length);
            this.Key = buffer;

            //分割原始数据
            buffer = new byte[tokenLength];
            // The token starts right after the key, at 5 + 24 = 29 for a 24-byte key, and the IV
            // follows at 29 plus the token length.
            Array.Copy(decryptData, KEY_HEADER_LENGTH + IV_HEADER_LENGTH +
                MATRIX_HEADER_LENGTH + TOKEN_HEADER_LENGTH + keyLength, buffer, 0, buffer.Length);
            this._contents[MatrixTypes.TOKEN] = buffer;

            //分割IV
            buffer = new byte[ivLength];
            Array.Copy(decryptData, KEY_HEADER_LENGTH + IV_HEADER_LENGTH +
                MATRIX_HEADER_LENGTH + TOKEN_HEADER_LENGTH + keyLength + tokenLength, buffer, 0, buffer.Length);
            this.IV = buffer;
        }

        /// <summary>
        /// The size is the 5 header bytes plus all three sections, rounded up to a multiple of 16.
        /// For example, 61 becomes 61 + (16 − 61 % 16) = 64, while 64 stays 64.
        /// </summary>
        private byte[] CreatNewDataBytes()
        {
            //先计算数据块尺寸
            int newSize = KEY_HEADER_LENGTH + IV_HEADER_LENGTH + MATRIX_HEADER_LENGTH + TOKEN_HEADER_LENGTH + ComputeKeyLength() + ComputeTokenLength() + ComputeIVLength();
            //计算矩阵块尺寸
            newSize += ((newSize % 16) == 0) ? 0 : (16 - newSize % 16);
            byte[] newDataBytes = new byte[newSize];
            int index = 0;

            // Header bytes go in TOKEN, KEY, IV, MATRIX order, at the same offsets
            // ComputeLength(byte[]) reads them from.
            Array.Copy(this._headers[MatrixTypes.TOKEN], 0, newDataBytes, index, TOKEN_HEADER_LENGTH);
            index += TOKEN_HEADER_LENGTH;

            Array.Copy(this._headers[MatrixTypes.KEY], 0, newDataBytes, index, KEY_HEADER_LENGTH);
            index += KEY_HEADER_LENGTH;

            Array.Copy(this._headers[MatrixTypes.IV], 0, newDataBytes, index, IV_HEADER_LENGTH);
            index += IV_HEADER_LENGTH;

            Array.Copy(this._headers[MatrixTypes.MATRIX], 0, newDataBytes, index, MATRIX_HEADER_LENGTH);
            index += MATRIX_HEADER_LENGTH;

            // The body order of key, token, IV must match the offsets used when unpacking.
            Array.Copy(this._contents[MatrixTypes.KEY], 0, newDataBytes, index, ComputeKeyLength());
            index += ComputeKeyLength();

            Array.Copy(this._contents[MatrixTypes.TOKEN], 0, newDataBytes, index, ComputeTokenLength());
            index += ComputeTokenLength();

            Array.Copy(this._contents[MatrixTypes.IV], 0, newDataBytes, index, ComputeIVLength());
            index += ComputeIVLength();

            return newDataBytes;
        }

        #region -  计算字段占据位数  -
        /// <summary>
        /// 计算原始数据长度
        /// </summary>
        /// <returns></returns>
        private int ComputeTokenLength()
        {
            // An unset token counts as zero length, whereas an unset Key or IV throws in the two
            // helpers below.
            if (this._contents.ContainsKey(MatrixTypes.TOKEN))
            {
                return this._contents[MatrixTypes.TOKEN].Length;
            }
            return 0;
        }

        /// <summary>
        /// 计算密钥长度
        /// </summary>
        /// <returns></returns>
        private int ComputeKeyLength()
        {
            return this.Key.Length;
        }

        /// <summary>
        /// 计算IV长度
        /// </summary>
        /// <returns></returns>
        private int ComputeIVLength()
        {
            return this.IV.Length;
        }
        #endregion
        #endregion

        #region  属性设置
        /// <summary>
        /// Converts a length into a fixed-width header field: two bytes for the token, one for the
        /// others. Lengths wider than the field cannot be represented in the packed layout.
        /// </summary>
        private void SetHeader(MatrixTypes type, int value)
        {
            if (type == MatrixTypes.TOKEN)
            {
                byte[] buffer = GeneralConverter.GetBytes(value, TOKEN_HEADER_LENGTH);
                this._headers[MatrixTypes.TOKEN] = buffer;
            }
            else if (type == MatrixTypes.KEY)
            {
                byte[] buffer = GeneralConverter.GetBytes(value, KEY_HEADER_LENGTH);
                this._headers[MatrixTypes.KEY] = buffer;
            }
            else if (type == MatrixTypes.IV)
            {
                byte[] buffer = GeneralConverter.GetBytes(value, IV_HEADER_LENGTH);
                this._headers[MatrixTypes.IV] = buffer;
            }
            else if (type == MatrixTypes.MATRIX)
            {
                byte[] buffer = GeneralConverter.GetBytes(value, MATRIX_HEADER_LENGTH);
                this._headers[MatrixTypes.MATRIX] = buffer;
            }
        }
        private void SetHeader(MatrixTypes type, byte[] value)
        {
            if (type == MatrixTypes.TOKEN)
            {
                this._headers[MatrixTypes.TOKEN] = value;
            }
            else if (type == MatrixTypes.KEY)
            {
                this._headers[MatrixTypes.KEY] = value;
            }
            else if (type == MatrixTypes.IV)
            {
                this._headers[MatrixTypes.IV] = value;
            }
            else if (type == MatrixTypes.MATRIX)
            {
                this._headers[MatrixTypes.MATRIX] = value;
            }
        }

        /// <summary>
        /// 获取属性值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private T GetHeader<T>(MatrixTypes type) where T : class
        {
            int value = 0;
            if (type == MatrixTypes.TOKEN)
            {
                value = GeneralConverter.ToInt32(this._headers[MatrixTypes.TOKEN]);
            }
            else if (type == MatrixTypes.KEY)
            {
                GeneralConverter.ToInt32(this._headers[MatrixTypes.KEY]);
            }
            else if (type == MatrixTypes.IV)
            {
                GeneralConverter.ToInt32(this._headers[MatrixTypes.IV]);
            }
            else if (type == MatrixTypes.MATRIX)
            {
                GeneralConverter.ToInt32(this._headers[MatrixTypes.MATRIX]);
            }
            return value as T;
        }
        #endregion
    }
}
