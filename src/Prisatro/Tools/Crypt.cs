using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Prisatro.Tools
{
    public enum CryptAlgorithm
    {
        NotSet,
        Sync
    }

    /// <summary>
    /// Sync is AES-128 in counter mode: byte n of a file is XORed with byte n of the key stream.
    /// Encrypting and decrypting are therefore the same operation, the length is kept, and a
    /// crypt stream can read, write and seek anywhere as long as the stream below it can.
    /// </summary>
    public class Crypt
    {
        private static readonly byte[] SyncKey = Encoding.ASCII.GetBytes("Prisatro.Sync.v1");
        private readonly ICryptoTransform cipher;

        public Crypt(CryptAlgorithm algorithm)
            : this(algorithm, null)
        {
        }

        /// <param name="key">16, 24 or 32 bytes; null takes the algorithm's own key</param>
        public Crypt(CryptAlgorithm algorithm, byte[] key)
        {
            if (algorithm != CryptAlgorithm.Sync)
            {
                throw new NotSupportedException("Crypt algorithm " + algorithm);
            }
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            cipher = aes.CreateEncryptor(key ?? SyncKey, new byte[16]);
        }

        public void Encrypt(Stream input, Stream output)
        {
            Transform(input, output);
        }

        public void Decrypt(Stream input, Stream output)
        {
            Transform(input, output);
        }

        /// <summary>
        /// Plain text written to the returned stream reaches the given stream encrypted, and
        /// reading it gives the given stream's plain text encrypted.
        /// </summary>
        /// <param name="leaveOpen">true keeps the given stream open when the returned one is closed</param>
        public Stream GetEncryptStream(Stream stream, bool leaveOpen)
        {
            return new CryptStream(this, stream, leaveOpen);
        }

        public Stream GetDecryptStream(Stream stream, bool leaveOpen)
        {
            return new CryptStream(this, stream, leaveOpen);
        }

        private void Transform(Stream input, Stream output)
        {
            byte[] buffer = new byte[8192];
            long position = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                Apply(buffer, 0, read, position);
                output.Write(buffer, 0, read);
                position += read;
            }
        }

        /// <summary>
        /// XORs count bytes of buffer with the key stream from the given position of the file.
        /// </summary>
        private void Apply(byte[] buffer, int offset, int count, long position)
        {
            byte[] counter = new byte[16];
            byte[] block = new byte[16];
            long blockIndex = -1;
            for (int i = 0; i < count; i++, position++)
            {
                if (position / 16 != blockIndex)
                {
                    blockIndex = position / 16;
                    for (int b = 0; b < 8; b++)
                    {
                        counter[15 - b] = (byte)(blockIndex >> (8 * b));
                    }
                    cipher.TransformBlock(counter, 0, 16, block, 0);
                }
                buffer[offset + i] ^= block[position % 16];
            }
        }

        private class CryptStream : Stream
        {
            private readonly Crypt crypt;
            private readonly Stream stream;
            private readonly bool leaveOpen;
            private long position;

            public CryptStream(Crypt crypt, Stream stream, bool leaveOpen)
            {
                this.crypt = crypt;
                this.stream = stream;
                this.leaveOpen = leaveOpen;
                this.position = stream.CanSeek ? stream.Position : 0;
            }

            public override bool CanRead
            {
                get { return stream.CanRead; }
            }

            public override bool CanWrite
            {
                get { return stream.CanWrite; }
            }

            public override bool CanSeek
            {
                get { return stream.CanSeek; }
            }

            public override long Length
            {
                get { return stream.Length; }
            }

            public override long Position
            {
                get { return position; }
                set { Seek(value, SeekOrigin.Begin); }
            }

            public override void Flush()
            {
                stream.Flush();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = stream.Read(buffer, offset, count);
                crypt.Apply(buffer, offset, read, position);
                position += read;
                return read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                byte[] data = new byte[count];
                Buffer.BlockCopy(buffer, offset, data, 0, count);
                crypt.Apply(data, 0, count, position);
                stream.Write(data, 0, count);
                position += count;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                position = stream.Seek(offset, origin);
                return position;
            }

            public override void SetLength(long value)
            {
                stream.SetLength(value);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !leaveOpen)
                {
                    stream.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
