/*
 * Drives one serial-port card device through static state shared by the whole process. Iniciar
 * builds a SerialPort from stored profile settings and opens it, and EscreverNaPortaSerial sends
 * bytes. PortaSerial_DataReceived copies whatever arrives into Buffer and raises IsRespostaPorta.
 * EncerrarComunicacao closes and releases the port. Reading, writing and closing share LockObject,
 * so none of them runs while another is using the port. Every step goes to the operation log, with
 * a banner when TituloLog is set, and read and write details only when
 * CacheDados.GerarLogsAdicionais is on.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace Melnorel.RenlaZa.Business
{
    public abstract class Coletora
    {
        //* Variáveis de controle
        private static readonly object LockObject = new object();
        //* Variáveis
        private static SerialPort PortaSerial = null;
        /// <summary>
        /// PortaSerial_DataReceived sets this true once bytes are copied into Buffer. Iniciar and
        /// EncerrarComunicacao reset it to false, so a reply from an earlier session is not taken
        /// as new.
        /// </summary>
        public static bool IsRespostaPorta { get; set; }
        /// <summary>
        /// When true, GerarTituloLog writes a banner before each operation, and closing or writing
        /// appends a closing rule. Iniciar sets it true, and nothing in this class sets it back to
        /// false.
        /// </summary>
        public static bool TituloLog { get; set; }
        /// <summary>
        /// Holds only the bytes of the latest read, because each DataReceived replaces the array
        /// rather than appending to it.
        /// </summary>
        public static byte[] Buffer { get; set; }

        //* Propriedades
        private static bool IgnorarBytesNulos
        {
            // Assigned to SerialPort.DiscardNull, so null bytes from the device are kept in the
            // data.
            get { return false; }
        }
        private static byte DecimalRetornoBytesNulos
        {
            // Assigned to SerialPort.ParityReplace, the byte the port puts in place of bytes that
            // fail the parity check.
            get { return 63; }
        }
        private static bool DtrDsr
        {
            // Assigned to DtrEnable in ConfiguraPortaSerial, so the DTR line stays off.
            get { return false; }
        }
        private static bool RtsCts
        {
            // Assigned to RtsEnable before Handshake is set, so the RTS line starts off.
            get { return false; }
        }
        public static bool IsPortaOpen
        {
            // False when Iniciar has never created a port or EncerrarComunicacao has released it.
            get { return (!(PortaSerial == null) ? PortaSerial.IsOpen : false); }
        }
        public static string RetornaBufferSize
        {
            // The stored buffer setting is a position in this list, so 0 gives 512 and 1 gives
            // 1024. ObtemBufferSize splits the list on '|'.
            get { return "512|1024|2048|4096|5120|6144|7168|8192|9216|10240|11264|12288|13312|14336|15360"; }
        }
        public static string RetornaModelosColetora
        {
            get { return "Nenhum|MT163"; }
        }
        public static string RetornaBaudRate
        {
            // ObtemBaudRate reads the stored setting as an index into this list, so a stored 6
            // selects 9600.
            get { return "150|300|600|1200|2400|4800|9600|19200|38400|57600|115200"; }
        }
        public static string RetornaStopBits
        {
            // Positions match the codes ObtemStopBits switches on: 2 gives 1,5 and 3 gives 2.
            get { return "Nenhum|1|1,5|2"; }
        }
        public static string RetornaHandshake
        {
            // Positions 0 to 3 match the codes ObtemHandshake maps to Handshake values.
            get { return "Nenhum|XOnXOff|RequestToSend|RequestToSendXOnXOff"; }
        }
        public static string RetornaParidade
        {
            // Positions match ObtemParidade, where 1 is even and 2 is odd.
            get { return "Nenhum|Par|Ímpar"; }
        }
        public static string RetornaDataBits
        {
            // ObtemDataBits indexes this list, so a stored 2 selects 8 data bits.
            get { return "6|7|8"; }
        }

        /// <summary>
        /// Prefixes the stored number with COM, so a stored 3 gives COM3. With no setting it gives
        /// COM0, and any failure to open it is caught and logged by Iniciar.
        /// </summary>
        private static string ObtemNumeroPortaSerial()
        {
            var valorPortaSerial = LeituraPerfis.LerValorPerfilGenerico((Melnorel.RenlaZa.Data.Enum.PerfisLogicos)467);
            if (Util.IsNullOrEmpty(valorPortaSerial))
            {
                valorPortaSerial = ("COM0");
            }
            else
                valorPortaSerial = ("COM") + valorPortaSerial;
            return valorPortaSerial;
        }

        /// <summary>
        /// Turns stored seconds into milliseconds, so 5 becomes 5000. With no setting it returns
        /// -1, the value SerialPort treats as an infinite timeout. The result feeds both
        /// ReadTimeout and WriteTimeout, and non-numeric text makes Convert.ToInt32 throw.
        /// </summary>
        public static int ObtemTimeout()
        {
            var valorTimeout = LeituraPerfis.LerValorPerfilGenerico((Melnorel.RenlaZa.Data.Enum.PerfisLogicos)474);
            if (Util.IsNullOrEmpty(valorTimeout))
                return -1;
            else
                return (Convert.ToInt32(valorTimeout) * 1000);
        }

        /// <summary>
        /// Stored code 1 gives even parity and 2 gives odd. An empty setting, 0 or any other number
        /// gives none.
        /// </summary>
        private static Parity ObtemParidade()
        {
            var valorParidade = LeituraPerfis.LerValorPerfilGenerico((Melnorel.RenlaZa.Data.Enum.PerfisLogicos)473);
            if (Util.IsNullOrEmpty(valorParidade))
                return Parity.None;
            else
            {
                switch (Convert.ToInt32(valorParidade))
                {
                    case 1:
                        return Parity.Even;
                    case 2:
                        return Parity.Odd;
                    default:
                        return Parity.None;
                }
            }
        }
        /// <summary>
        /// Codes 1 to 3 select XOnXOff, RequestToSend and RequestToSendXOnXOff. An empty setting or
        /// any other number turns flow control off.
        /// </summary>
        private static Handshake ObtemHandshake()
        {
            var valorHandshake = LeituraPerfis.LerValorPerfilGenerico((Melnorel.RenlaZa.Data.Enum.PerfisLogicos)472);
            if (Util.IsNullOrEmpty(valorHandshake))
                return Handshake.None;
            else
            {
                switch (Convert.ToInt32(valorHandshake))
                {
                    case 1:
                        return Handshake.XOnXOff;
                    case 2:
                        return Handshake.RequestToSend;
                    case 3:
                        return Handshake.RequestToSendXOnXOff;
                    default:
                        return Handshake.None;
                }
            }
        }
        /// <summary>
        /// StopBits.None is never returned, so a stored 0 or 1 both give one stop bit. A 2 gives
        /// one and a half, and a 3 gives two.
        /// </summary>
        private static StopBits ObtemStopBits()
        {
            var valorStopBits = LeituraPerfis.LerValorPerfilGenerico((Melnorel.RenlaZa.Data.Enum.PerfisLogicos)471);
            if (Util.IsNullOrEmpty(valorStopBits))
                return StopBits.One;
            else
            {
                switch (Convert.ToInt32(valorStopBits))
                {
                    case 2:
                        return StopBits.OnePointFive;
                    case 3:
                        return StopBits.Two;
                    default:
                        return StopBits.One;
                }
            }
        }
        /// <summary>
        /// The stored value is an index into RetornaBufferSize, so 0 gives 512 and 4 gives 5120. An
        /// empty setting, or an index at or past the list length, falls back to 1024.
        /// </summary>
        private static int ObtemBufferSize()
        {
            var valorBufferSize = LeituraPerfis.LerValorPerfilGenerico((Melnorel.RenlaZa.Data.Enum.PerfisLogicos)470);
            if (Util.IsNullOrEmpty(valorBufferSize))
                return 1024;
            else
            {
                string[] buffers = RetornaBufferSize.Split('|');
                if (buffers.Length > Convert.ToInt32(valorBufferSize))
                    return Convert.ToInt32(buffers[Convert.ToInt32(valorBufferSize)]);
                else
                    return 1024;
            }
        }
        /// <summary>
        /// The stored value indexes RetornaBaudRate, so 0 gives 150 and 10 gives 115200. An empty
        /// setting, or 11 and above, falls back to 150.
        /// </summary>
        private static int ObtemBaudRate()
        {
            var valorBaudRate = LeituraPerfis.LerValorPerfilGenerico((Melnorel.RenlaZa.Data.Enum.PerfisLogicos)469);
            if (Util.IsNullOrEmpty(valorBaudRate))
                return 150;
            else
            {
                string[] velocidades = RetornaBaudRate.Split('|');
                if (velocidades.Length > Convert.ToInt32(valorBaudRate))
                    return Convert.ToInt32(velocidades[Convert.ToInt32(valorBaudRate)]);
                else
                    return 150;
            }
        }
        /// <summary>
        /// Indexes 0, 1 and 2 give 6, 7 and 8 data bits. An empty setting, or 3 and above, falls
        /// back to 6.
        /// </summary>
        private static int ObtemDataBits()
        {
            var valorDataBits = LeituraPerfis.LerValorPerfilGenerico((Melnorel.RenlaZa.Data.Enum.PerfisLogicos)468);
            if (Util.IsNullOrEmpty(valorDataBits))
                return 6;
            else
            {
                string[] bits = RetornaDataBits.Split('|');
                if (bits.Length > Convert.ToInt32(valorDataBits))
                    return Convert.ToInt32(bits[Convert.ToInt32(valorDataBits)]);
                else
                    return 6;
            }
        }

        /// <summary>
        /// The three banner lines are written only while TituloLog is set, but the operation line
        /// is always written.
        /// </summary>
        private static void GerarTituloLog(string operacao)
        {
            if (TituloLog)
            {
                Util.GerarLog(TiposLog.Operacao, "================================================================");
                Util.GerarLog(TiposLog.Operacao, "=== AUTOATENDIMENTO - COMUNICAÇÃO COM A COLETORA DE CARTÕES ====");
                Util.GerarLog(TiposLog.Operacao, "================================================================");
            }
            Util.GerarLog(TiposLog.Operacao, "Operação: " + operacao);
        }

        /// <summary>
        /// Closes any open port, builds a new one from settings and opens it, then returns whether
        /// it is open. Any exception is logged and yields false, such as a port name that does not
        /// exist or a non-numeric setting. The finally block clears IsRespostaPorta on every path.
        /// This method does not take LockObject.
        /// </summary>
        public static bool Iniciar()
        {
            string log = null;
            // Setting TituloLog here makes every later operation log its banner.
            TituloLog = true;
            GerarTituloLog("Iniciar comunicação");

            try
            {
                if (!(PortaSerial == null) && PortaSerial.IsOpen)
                {
                    Util.GerarLog(TiposLog.Operacao, "Porta serial encontra-se aberta, será fechada.");
                    // Closing first frees the port name so the new instance can open it.
                    PortaSerial.Close();
                }

                ConfiguraPortaSerial();
                if (!(PortaSerial == null)) PortaSerial.Open();

                Util.GerarLog(TiposLog.Operacao, "Situação: " + (PortaSerial.IsOpen ? "Comunicação de dados ativa" : "Sem comunicação"));
                return PortaSerial.IsOpen;
            }
            catch (Exception Erro)
            {
                log = "Erro: " + Util.GetExceptionDetails(Erro);
            }
            finally
            {
                IsRespostaPorta = false;
                if (!Util.IsNullOrEmpty(log)) Util.GerarLog(TiposLog.Operacao, log);
            }
            return false;
        }

        /// <summary>
        /// Always puts a new instance in PortaSerial and hooks both event handlers before any
        /// setting is read. If a setting throws, the unopened instance stays in PortaSerial. Every
        /// applied value is then echoed to the log.
        /// </summary>
        private static void ConfiguraPortaSerial()
        {
            PortaSerial = new SerialPort();
            PortaSerial.DataReceived += new SerialDataReceivedEventHandler(PortaSerial_DataReceived);
            PortaSerial.ErrorReceived += new SerialErrorReceivedEventHandler(PortaSerial_ErrorReceived);

            PortaSerial.PortName = ObtemNumeroPortaSerial();
            PortaSerial.DataBits = ObtemDataBits();
            PortaSerial.DtrEnable = DtrDsr;
            PortaSerial.RtsEnable = RtsCts;
            PortaSerial.BaudRate = ObtemBaudRate();
            PortaSerial.ReadBufferSize = ObtemBufferSize();
            PortaSerial.DiscardNull = IgnorarBytesNulos;
            PortaSerial.ParityReplace = DecimalRetornoBytesNulos;
            PortaSerial.StopBits = ObtemStopBits();
            PortaSerial.Handshake = ObtemHandshake();
            PortaSerial.Parity = ObtemParidade();
            PortaSerial.ReadTimeout = ObtemTimeout();
            PortaSerial.WriteTimeout = ObtemTimeout();

            Util.GerarLog(TiposLog.Operacao, "Porta COM: " + PortaSerial.PortName);
            Util.GerarLog(TiposLog.Operacao, string.Format("Data bits: {0}", PortaSerial.DataBits));
            Util.GerarLog(TiposLog.Operacao, string.Format("Baud rate: {0}", PortaSerial.BaudRate));
            Util.GerarLog(TiposLog.Operacao, string.Format("Buffer size: {0}", PortaSerial.ReadBufferSize));
            Util.GerarLog(TiposLog.Operacao, string.Format("Timeout em segundos: {0}", (PortaSerial.ReadTimeout / 1000)));
            Util.GerarLog(TiposLog.Operacao, "Stop bits: " + (PortaSerial.StopBits == StopBits.One ? "1" : PortaSerial.StopBits == StopBits.OnePointFive ? "1,5" : PortaSerial.StopBits == StopBits.Two ? "2" : "Nenhum"));
            Util.GerarLog(TiposLog.Operacao, "Paridade: " + (PortaSerial.Parity == Parity.Even ? "PAR" : PortaSerial.Parity == Parity.Odd ? "ÍMPAR" : "Nenhum"));
            Util.GerarLog(TiposLog.Operacao, "Handshake: " + (PortaSerial.Handshake == Handshake.RequestToSend ? "RTS" : PortaSerial.Handshake == Handshake.RequestToSendXOnXOff ? "RTS/XON/XOFF" : PortaSerial.Handshake == Handshake.XOnXOff ? "XON/XOFF" : "Nenhum"));
            Util.GerarLog(TiposLog.Operacao, "DTR/DSR: " + (PortaSerial.DtrEnable ? "SIM" : "NÃO"));
            Util.GerarLog(TiposLog.Operacao, "RTS/CTS: " + (PortaSerial.RtsEnable ? "SIM" : "NÃO"));
            Util.GerarLog(TiposLog.Operacao, "Ignorar bytes nulos: " + (PortaSerial.DiscardNull ? "SIM" : "NÃO"));
            // The ParityReplace byte is logged as its ASCII character, not as a number.
            Util.GerarLog(TiposLog.Operacao, "Caractere quando byte nulo: " + Encoding.ASCII.GetString(new byte[] { PortaSerial.ParityReplace }));
        }

        /// <summary>
        /// Only logs the error type; it does not close the port or change IsRespostaPorta.
        /// </summary>
        private static void PortaSerial_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Util.GerarLog(TiposLog.Operacao, "Erro na porta serial: " + Util.GetDescription(e.EventType));
        }

        /// <summary>
        /// SerialPort raises this on a background thread. The lock keeps it from running while
        /// EscreverNaPortaSerial writes or EncerrarComunicacao closes the port.
        /// </summary>
        private static void PortaSerial_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (LockObject)
            {
                string log = null;
                if (CacheDados.GerarLogsAdicionais) GerarTituloLog("Leitura de dados");

                try
                {
                    // The half-second pause lets more of a reply arrive, so BytesToRead covers
                    // more of it in one read.
                    Thread.Sleep(500);

                    if (PortaSerial.IsOpen)
                    {
                        // Reading exactly the bytes already buffered keeps Read from waiting on
                        // the timeout.
                        int bytes = PortaSerial.BytesToRead;

                        byte[] dadosBuffer = new byte[bytes];
                        PortaSerial.Read(dadosBuffer, 0, bytes);
                        Buffer = dadosBuffer;
                        // log is still null here, and appending to null gives just the formatted
                        // text.
                        log += string.Format("Para leitura -> Bytes: {0}. Hexadecimal: {1}.", bytes, BitConverter.ToString(Buffer));
                        IsRespostaPorta = true;
                    }
                    else
                        log = "Não há comunicação de dados ativa";
                }
                catch (Exception Erro)
                {
                    log = "Erro: " + Util.GetExceptionDetails(Erro);
                }
                finally
                {
                    if (CacheDados.GerarLogsAdicionais && !Util.IsNullOrEmpty(log)) Util.GerarLog(TiposLog.Operacao, log);
                }
            }
        }

        /// <summary>
        /// If the port exists and is open, it is closed, disposed and cleared, and true is
        /// returned. If it exists but is already closed, it is kept and true is returned with no
        /// message. If no port exists, false is returned. On every path, finally resets
        /// IsRespostaPorta and writes the log.
        /// </summary>
        public static bool EncerrarComunicacao()
        {
            lock (LockObject)
            {
                string log = null;
                GerarTituloLog("Encerrar comunicação");
                try
                {
                    if (PortaSerial != null)
                    {
                        if (PortaSerial.IsOpen)
                        {
                            PortaSerial.Close();
                            PortaSerial.Dispose();
                            PortaSerial = null;

                            log = "Comunicação encerrada com sucesso";
                        }
                        return true;
                    }
                    else
                        log = "Porta serial não esta instanciada para ser encerrada comunicação";
                }
                catch (Exception Erro)
                {
                    log = "Erro: " + Util.GetExceptionDetails(Erro);
                }
                finally
                {
                    IsRespostaPorta = false;
                    if (!Util.IsNullOrEmpty(log)) Util.GerarLog(TiposLog.Operacao, log);

                    if (TituloLog) Util.GerarLog(TiposLog.Operacao, "================================================================");
                }
                return false;
            }
        }

        /// <summary>
        /// Writes the whole buffer under LockObject only when the port is open, and returns true on
        /// success. A null buffer or a closed port gives false. Unlike Iniciar and
        /// EncerrarComunicacao, it logs nothing, errors included, unless
        /// CacheDados.GerarLogsAdicionais is on.
        /// </summary>
        public static bool EscreverNaPortaSerial(byte[] buffer)
        {
            string log = null;
            if (CacheDados.GerarLogsAdicionais) GerarTituloLog("Enviar comando - " + (Util.IsNullOrEmpty(buffer) ? "buffer vazio" : BitConverter.ToString(buffer)));
            try
            {

                if (!(buffer == null))
                {
                    lock (LockObject)
                    {
                        if (!(PortaSerial == null) && PortaSerial.IsOpen)
                        {
                            PortaSerial.Write(buffer, 0, buffer.Length);
                            log = string.Format("Executado com sucesso. Bytes: {0} | Hexadecimal: {1}", buffer.Length, BitConverter.ToString(buffer));
                            // Returning inside the try still runs finally, so the success line is
                            // still logged.
                            return true;
                        }
                        else
                            log = "Não há comunicação ativa com a porta serial";
                    }
                }
                else
                    log = "Comando inválido";
            }
            catch (Exception Erro)
            {
                log = "Erro: " + Util.GetExceptionDetails(Erro);
            }
            finally
            {
                if (CacheDados.GerarLogsAdicionais)
                {
                    if (!Util.IsNullOrEmpty(log)) Util.GerarLog(TiposLog.Operacao, log);
                    if (TituloLog) Util.GerarLog(TiposLog.Operacao, "================================================================");
                }
            }
            return false;
        }
    }
}
