/*
 * Turns objects, DataSets and strings into LZMA-compressed byte arrays and back. Objects are
 * XML-serialized by their runtime type, DataSets are written as XML with schema, and strings use
 * the runtime's default encoding. Each public method fills a memory stream and hands it to
 * compactar, which writes an 8-byte length header before the LZMA data. descompactar reads that
 * header and decodes with the same fixed coder settings, because the settings themselves are never
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using System.Xml.Serialization;
using SevenZip.Compression.LZMA;

namespace Melnorel.RenlaZa
{
    public partial class Compactacao
    {
        /// <summary>
        /// Returns null for a null object; otherwise DescompactarObjeto must be given the same type
        /// to read the bytes back.
        /// </summary>
        public byte[] CompactarObjeto(object objeto)
        {
            if (objeto == null)
            {
                return null;
            }

            //Serializa o objeto
            MemoryStream originalStream = new MemoryStream();
            MemoryStream compactaStream = new MemoryStream();
            XmlSerializer serializer = new XmlSerializer(objeto.GetType());
            serializer.Serialize(originalStream, objeto);
            //Compacta o objeto
            compactar(originalStream, compactaStream);
            compactaStream.Seek(0, SeekOrigin.Begin);
            byte[] objetoCompactado = compactaStream.ToArray();

            originalStream.Dispose();
            compactaStream.Dispose();

            return objetoCompactado;
        }

        public T DescompactarObjeto<T>(byte[] objeto)
        {
            return (T)DescompactarObjeto(objeto, typeof(T));
        }

        public object DescompactarObjeto(byte[] objeto, Type tipo)
        {
            // A null array makes the MemoryStream constructor throw ArgumentNullException, whereas
            // the compress side maps null to null.
            MemoryStream compactaStream = new MemoryStream(objeto);
            MemoryStream originalStream = new MemoryStream();
            //Descompacta o objeto
            descompactar(compactaStream, originalStream);

            //Deserializa o objeto
            XmlSerializer serializer = new XmlSerializer(tipo);
            // The decoder leaves the stream at its end, so it is rewound before deserializing.
            originalStream.Seek(0, SeekOrigin.Begin);
            return serializer.Deserialize(originalStream);
        }

        public byte[] CompactarDataSet(DataSet dataSet)
        {
            if (dataSet == null)
            {
                return null;
            }

            //Serializa o objeto
            MemoryStream originalStream = new MemoryStream();
            MemoryStream compactaStream = new MemoryStream();
            // WriteSchema stores the table structure with the data, which ReadSchema needs to
            // rebuild the tables.
            dataSet.WriteXml(originalStream, XmlWriteMode.WriteSchema);
            //Compacta o objeto
            compactar(originalStream, compactaStream);
            compactaStream.Seek(0, SeekOrigin.Begin);
            byte[] objetoCompactado = compactaStream.ToArray();

            originalStream.Dispose();
            compactaStream.Dispose();

            return objetoCompactado;
        }

        public DataSet DescompactarDataSet(byte[] dataSet)
        {
            MemoryStream compactaStream = new MemoryStream(dataSet);
            MemoryStream originalStream = new MemoryStream();

            //Descompacta o objeto
            descompactar(compactaStream, originalStream);

            //Deserializa o objeto
            DataSet objNew = new DataSet();
            originalStream.Seek(0, SeekOrigin.Begin);
            objNew.ReadXml(originalStream, XmlReadMode.ReadSchema);

            compactaStream.Dispose();
            originalStream.Dispose();

            return objNew;
        }

        public byte[] CompactarString(string valor)
        {
            // Text round-trips only where both sides share the same default encoding; a null
            // string throws in GetBytes.
            MemoryStream originalStream = new MemoryStream(System.Text.Encoding.Default.GetBytes(valor));
            MemoryStream compactaStream = new MemoryStream();

            //Compacta
            compactar(originalStream, compactaStream);
            compactaStream.Seek(0, SeekOrigin.Begin);
            byte[] objetoCompactado = compactaStream.ToArray();

            originalStream.Dispose();
            compactaStream.Dispose();

            return objetoCompactado;
        }

        public string DescompactarString(byte[] valor)
        {
            MemoryStream compactaStream = new MemoryStream(valor);
            MemoryStream originalStream = new MemoryStream();

            //Descompacta o objeto
            descompactar(compactaStream, originalStream);

            return System.Text.Encoding.Default.GetString(originalStream.ToArray());
        }

        /// <summary>
        /// Writes the 8-byte little-endian uncompressed size, then the LZMA data, with the
        /// properties that descompactar expects.
        /// </summary>
        private void compactar(System.IO.Stream inStream, System.IO.Stream outStream)
        {
            // The serializers leave the stream at its end; without this rewind the encoder would
            // read no bytes.
            inStream.Seek(0, SeekOrigin.Begin);
            long inSize = inStream.Length;
            // A 300-byte input (0x12C) gives the header 2C 01 00 00 00 00 00 00.
            for (int i = 0; i < 8; i++)
                outStream.WriteByte((byte)(inSize >> (8 * i)));

            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();
            encoder.SetCoderProperties(
                new SevenZip.CoderPropID[] { SevenZip.CoderPropID.DictionarySize, SevenZip.CoderPropID.PosStateBits, SevenZip.CoderPropID.LitContextBits, SevenZip.CoderPropID.LitPosBits },
                new object[] { 1 << 23, 2, 3, 0 });
            encoder.Code(inStream, outStream, -1, -1, null);
        }

        private void descompactar(System.IO.Stream inStream, System.IO.Stream outStream)
        {
            Int32 dictionary = 1 << 23;
            Int32 posStateBits = 2;
            Int32 litContextBits = 3; // for normal files
            Int32 litPosBits = 0;


            // We write the decoded properties - 1 byte consisting of positin, + 4 bytes Dictionary size
            byte[] properties = new byte[5];
            // With these values the byte is (2*5+0)*9+3 = 93 (0x5D), followed by the dictionary
            // size 0x00800000 as 00 00 80 00.
            properties[0] = (byte)((posStateBits * 5 + litPosBits) * 9 + litContextBits);
            for (int i = 0; i < 4; i++)
            {
                properties[1 + i] = (byte)(dictionary >> (8 * i));
            }

            // Reading the Encoded File and second file to receive the extracted file
            inStream.Seek(0, SeekOrigin.Begin);

            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
            decoder.SetDecoderProperties(properties);


            // We start Decoding
            long outSize = 0;
            for (int i = 0; i < 8; i++)
            {
                int v = inStream.ReadByte();
                if (v < 0)
                    throw (new Exception("Can't Read 1"));
                outSize |= ((long)(byte)v) << (8 * i);
            }

            // Everything after the header is LZMA data, and decoding stops once outSize bytes are
            // produced.
            long compressedSize = inStream.Length - inStream.Position;
            decoder.Code(inStream, outStream, compressedSize, outSize, null);
        }
    }
}
