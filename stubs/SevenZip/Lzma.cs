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
            using (var lzma = new LzmaStream(properties, inStream, inSize, outSize))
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
