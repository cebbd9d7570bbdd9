// Stand-in for the LZMA SDK's SevenZip.Compression.LZMA coder (not served by any package registry).
// Only the members that the project calls; the compression itself is done by SharpCompress's LzmaStream.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    public interface ICodeProgress
    {
        void SetProgress(long inSize, long outSize);
    }

    public enum CoderPropID
    {
        DictionarySize,
        PosStateBits,
        LitContextBits,
        LitPosBits
    }
}

namespace SevenZip.Compression.LZMA
{
    public class Decoder
    {
        private byte[] properties;

        public void SetDecoderProperties(byte[] properties)
        {
            this.properties = properties;
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            // The SDK's decoder stops once outSize bytes are out and reads past the end of the input without failing;
            // SharpCompress checks that the input ends where the data ends. Data that lost its trailing zero bytes on
            // the way (the replication web service's replies, decrypted with zero padding) is given back its zeros and
            // no input size, so it decodes as with the SDK.
            var entrada = new MemoryStream();
            inStream.CopyTo(entrada);
            entrada.Write(new byte[8], 0, 8);
            entrada.Position = 0;
            using (var lzma = new LzmaStream(properties, entrada, -1, outSize))
                lzma.CopyTo(outStream);
        }
    }

    public class Encoder
    {
        private int dictionarySize = 1 << 22;

        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            for (int i = 0; i < propIDs.Length; i++)
            {
                if (propIDs[i] == CoderPropID.DictionarySize)
                    dictionarySize = (int)properties[i];
                else if ((propIDs[i] == CoderPropID.PosStateBits && (int)properties[i] != 2)
                    || (propIDs[i] == CoderPropID.LitContextBits && (int)properties[i] != 3)
                    || (propIDs[i] == CoderPropID.LitPosBits && (int)properties[i] != 0))
                    throw new ArgumentException("Only lc=3, lp=0, pb=2 are supported.");
            }
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            var lzma = new LzmaStream(new LzmaEncoderProperties(false, dictionarySize), false, outStream);
            inStream.CopyTo(lzma);
            lzma.Close();
        }
    }
}
