using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal.API
{
    /// <summary>
    /// Static bindings to HprtPrinter.dll. Unlike the other two drivers, this one works through a
    /// handle. PrtPrinterCreatorW fills the IntPtr that every later call takes, and
    /// PrtPrinterDestroy releases it. The port is opened and closed on that same handle with
    /// PrtPortOpenW and PrtPortClose. Every import declares Cdecl, so the caller pops the
    /// arguments. Declaring any of them with the default Winapi convention would unbalance the
    /// stack in a 32-bit process. UnmanagedType.LPTStr marshals as UTF-16 on Windows, which matches
    /// the W-suffixed entry points. Imports with a plain string and no MarshalAs use the default
    /// Ansi CharSet instead. PrtDirectIO takes raw byte arrays. readData must hold at least readNum
    /// bytes, and preadedNum receives how many bytes were actually read. State queries
    /// (PrtCheckPrinterState, PrtGetDrawerState) deliver their value through the out argument,
    /// separate from the int status returned.
    /// </summary>
    class ELGIN
    {
        #region DLLImoports
        /// <summary>
        /// Creates a printer handle
        /// </summary>
        /// <param name="phandle">pointer for printer handle (output, intptr)</param>
        /// <param name="model"> printer model (0 .. 5) and disable auto-monitor function (a or A) or enable auto-monitor function (b or B). 
        /// "0" for TH T88IV-iE/I12E, "1" for KUBE-II, "2" for TH T82II-iE/I12E, "3" for P85III, "4" for other printers, "5" for printer driver, char "a" means disable auto-monitor function, char "b" means enable auto-monitor function.
        /// </param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPrinterCreatorW(ref IntPtr phandle, [In, MarshalAs(UnmanagedType.LPTStr)] String model);

        /// <summary>
        /// Destroy printer handle\n
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPrinterDestroy(IntPtr handle);

        /// <summary>
        /// Open the port of printer
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="ioSettings">Port name string </param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPortOpenW(IntPtr handle, [In, MarshalAs(UnmanagedType.LPTStr)] String ioSettings);

        /// <summary>
        /// Close the port of printer
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPortClose(IntPtr handle);

        /// <summary>
        /// Printer prints bar code.
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="bcType">type of barcode (input , int) </param>
        /// <param name="data">bar code data(input, char * array). 
        /// UPC-A:11~12 bytes[0-9],
        /// UPC-E:11~12 bytes[0-9],
        /// JAN13(EAN13):12~13 bytes[0-9],
        /// JAN8(EAN8):7~8 bytes [0-9],
        /// CODE39:1~255 bytes[0-9A-Z( )$%+-./],
        /// ITF:2~254 bytes[0-9],
        /// CODABAR(NW-7):1~255 bytes[0-9A-Da-d$+-./:] but 'A', 'a', 'B', 'b', 'C', 'c', 'D', 'd'(ch) are not continuous. 
        /// CODE93:1~255 bytes [0-9A-Z( )$%*+-./],
        /// CODE128: data with the following control codes
        /// 1,Start code A: 0x7B, 0x41 
        /// 2,Start code B: 0x7B, 0x42
        /// 3,Start code C: 0x7B, 0x43
        /// 5,Code set shift: 0x7B, 0x53
        /// 6,Function 1(FUNC1): 0x7B, 0x31
        /// 7,Function 2(FUNC2): 0x7B, 0x32
        /// 8,Function 3(FUNC3): 0x7B, 0x33
        /// 9,Function 4(FUNC4): 0x7B, 0x34
        /// 10,Start code A: 0x7B, 0x7B (0x7B Data)
        /// </param>
        /// <param name="width">width by the option information bcType (input, int)</param>
        /// <param name="height">height by the option information bcType (input, int)</param>
        /// <param name="alignment">Alignment of barcode (input, int) 
        /// 0L Left
        /// 1L Middle
        /// 2L Right
        /// </param>
        /// <param name="hriPosition">Human readable interpretation of barcode characters position (input, int)
        ///  0L not printable
        ///  1L up the barcode
        ///  2L below barcode
        ///  3L Both up and down of barcode
        /// </param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPrintBarCodeW(IntPtr handle, int bcType, [In, MarshalAs(UnmanagedType.LPTStr)] String data, int width, int height, int alignment, int hriPosition);

        /// <summary>
        /// Cut paper
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="cutMode">cut mode (input, int) 
        /// 0L full cut, 
        /// 1L full cut after feed paper, 
        /// 2L half cut, 
        /// 3L half cut after feed paper
        /// </param>
        /// <param name="distance">line spacing when feed the paper (input, int)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtCutPaper(IntPtr handle, int cutMode, int distance);

        /// <summary>
        /// Enables or Disables bold text printing setting\n
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="bold">(input, int) 0 Disable, 1 Enable</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtSetTextBold(IntPtr handle, int bold);

        /// <summary>
        /// Printer prints the text data
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="data">text (input, char*)</param>
        /// <param name="alignment">Alignment of barcode (input, int) 
        /// 0L Left
        /// 1L Middle
        /// 2L Right
        /// </param>
        /// <param name="attribute">text attributes of (input, int) 
        /// 0x01L underline text
        /// 0x02L underline thick
        /// 0x04L inverted white print
        /// 0x0cL Black and white inverted
        /// 0x08L reverse color print
        /// 0x80L compression text
        /// </param>
        /// <param name="textsize">text size (input, int) Only for KUBE-II and P85III</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPrintTextW(IntPtr handle, [In, MarshalAs(UnmanagedType.LPTStr)] String data, int alignment, int attribute, int textsize);

        /// <summary>
        /// Set position of the  text
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="position">Position of the text (input, int) 
        /// value is equal to the 0 text end of the center
        /// </param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtSetTextPosition(IntPtr handle, int position);

        /// <summary>
        /// Printer data IO
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="writeData">data to send(input,char*)</param>
        /// <param name="writeNum">(input, int) For one-way communication interface driver takes 0, to take 1.</param>
        /// <param name="readData">data to receive (output, char[]) (output, char*)</param>
        /// <param name="readNum">receive the data length (input, int)</param>
        /// <param name="preadedNum">the actual value (output, int*)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtDirectIO(IntPtr handle, byte[] writeData, int writeNum, byte[] readData, int readNum, ref int preadedNum);

        /// <summary>
        /// Set print font
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="font">font typr (input, int) 
        /// 0L Font A
        /// 1L normal text font
        /// 2L Font B
        /// 3L Font C
        /// </param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtSetTextFont(IntPtr handle, int font);

        /// <summary>
        /// Reset the printer
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPrinterInitialize(IntPtr handle);

        /// <summary>
        /// Printer Prints Symbol
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="symbolType">type of barcode (input , int) 
        /// 0x01L PDF417
        /// 0x02L MaxiCode
        /// 0x03L QR Code
        /// 0x04L GS1 DataBar Omnidirectional  
        /// 0x05L GS1 DataBar Truncated
        /// 0x06L GS1 DataBar Limited
        /// 0x07L GS1 DataBar Expanded
        /// 0x08L Aztec Code
        /// </param>
        /// <param name="symbomData">Symbol data to print(input, char*) 
        /// 1-2,710 byte characters (Input data of printable ASCII code characters 0x32-0x7E)
        /// 3-26 byte (Input data of printable ASCII code characters 0x20-0x7E)
        /// 4-1-2,723 byte characters (Input data of printable ASCII code characters 0x20-0x7E and 0x81-0xFE)
        /// 5-15 byte (Input data of printable ASCII code characters 0x20-0x7E)
        /// 6-15 byte (Input data of printable ASCII code characters 0x20-0x7E)
        /// 7-22 byte (Input data of printable ASCII code characters 0x20-0x7E)
        /// 8-1-3,750 byte (Input data of printable ASCII code characters 0x20-0x7E)</param>
        /// <param name="errorLevel">error correction level (input, int) Not used for 0x02, 0x04-0x7, in this case, input 0x00.
        /// (0x01L, 0x08L) 0-8
        /// (0x03L) 0-4
        /// </param>
        /// <param name="width">width by the symbol type (input, int) 
        /// (0x01L) 1-3,
        /// (0x02L, 0x08L) 02,05: Not used, 
        /// (0x03L) 0-20, 
        /// (0x04L) 2-9, 
        /// (0x05L, 0x06L) 2-4, 
        /// (0x07L) 1-22.
        /// </param>
        /// <param name="height">height by the symbol type (input, int) 
        /// (0x01L) 1-9, 
        /// (0x02L), 0x08L) Not used, 
        /// (0x03L) 0x04L - 0x07L) Not used
        /// </param>
        /// <param name="alignment">Alignment of barcode (input, int) 
        /// 0L Left
        /// 1L Middle
        /// 2L Right 
        /// </param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPrintSymbolW(IntPtr handle, int symbolType, [In, MarshalAs(UnmanagedType.LPTStr)] String symbomData, int errorLevel, int width, int height, int alignment);

        /// <summary>
        /// Feed paper.
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="lines">number of feed lines(input, int)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtFeedLine(IntPtr handle, int lines);
        
        /// <summary>
        /// Sets tall special character\n
        /// 0 - USA\n
        /// 1 - France\n
        /// 2 - Germany\n
        /// 3 - UK\n
        /// 4 - Denmark\n
        /// 5 - Sweden\n
        /// 6 - Italy\n
        /// 7 - Spain\n
        /// 8 - Japan\n
        /// 9 - Norway\n
        /// 10 - Denmark 2\n
        /// 11 - Spain 2\n
        /// 12 - Latin America\n
        /// 13 - Korea\n
        /// 14 - Slovenia/Croatia\n
        /// 15 - China\n
        /// </summary>
        /// <param name="handle">(input, intptr)</param> 
        /// <param name="CaracterSet">(input, int)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtSetCharacterSet(IntPtr handle, int CaracterSet);

        /// <summary>
        /// Gets the state of the printer
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="printerStatus">printer state (output, int) 
        /// 0x00L Online status, paper is sufficient
        /// 0x01L offline state
        /// 0x02L Cover open status
        /// 0x03L feed paper status, paper is sufficient
        /// 0x04L error status
        /// 0x05L cutter error condition (cutter need reset)
        /// 0x06L printing status (only for P85III)
        /// 0x07L Presenter is set to out(only relevant to the presenter)
        /// 0x08L Note sensor open (only relevant to the presenter) 
        /// 0x0AL Transaction origin (uncertain)
        /// 0x20L The paper rolls near\n  
        /// 0x21L No paper status\n  
        /// 0x30L Error character
        /// 0x31L CRC error\n  
        /// 0x32L Command reception error
        /// 0x33L To take the paper out of the error status(for printers without the presenter)
        /// 0x34L After the ticket pop-up, when pulling the door outside the equipment(for equipment with the presenter)
        /// 0x35L When the dispenser error status(for equipment with the presenter)
        /// 0x4AL Presenter is not device driver error (for equipment with the presenter)
        /// 0x50L English side bezel status (uncertain)
        /// 0x51L English side bezel(uncertain) change the state matches
        /// 0x53L There is no black partition, the equipment(uncertain) with the good
        /// 0x55L There is no partition to equipment(uncertain) with content
        /// 0x74L Abnormal condition of a presenter DC/DC (relevant only to the presenters)
        /// 0x80L No
        /// </param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtCheckPrinterState(IntPtr handle, out int printerStatus);

        /// <summary>
        /// Open the cash drawer
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="pin">pin selection (input, int) 
        /// 0L LP2 1G\n
        /// 1L LP2 5G\n
        /// 2L LP2 3G (only for P85III)
        /// </param>
        /// <param name="onTime">the pulse signal of high level duration (input, int)</param>
        /// <param name="offTime">the pulse signal of low level duration (input, int)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtOpenDrawer(IntPtr handle, int pin, int onTime, int offTime);

        /// <summary>
        /// Gets the drawer state\n
        /// 0x00 The drawer is open, the pin level is low\n
        /// 0x01 The drawer is closed, the pin level is high\n 
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param> 
        /// <param name="drawerState">(output, int) pin level status</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtGetDrawerState(IntPtr handle, out int drawerState);

        /// <summary>
        /// Select standard mode
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtSelectStandardMode(IntPtr handle);

        /// <summary>
        /// Select page mode
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtSelectPageMode(IntPtr handle);

        /// <summary>
        /// Set distance between lines
        /// </summary>
        /// <param name="handle">printer handle (input, intptr)</param>
        /// <param name="lineSpace">interval between the row (input, int) (n×0.125mm)</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtSetTextLineSpace(IntPtr handle, int lineSpace);

        /// <summary>
        /// print compatible verion
        /// </summary>
        /// <param name="handle">prnHandle</param> 
        /// <param name="imgNo">print order 0x01-0x10</param>
        /// <param name="scaleMode">scale mode 0 no scale 1 normal scale 2 double scale</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPrintNVImageCompatible(IntPtr handle, int imgNo, int scaleMode);  
        
        /// <summary>
        /// download compatible version
        /// </summary>
        /// <param name="handle">prnHandle</param>
        /// <param name="pathImages">image path</param>
        /// <param name="imageQty">image qty</param>
        /// <returns></returns> 
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtDefineNVImageCompatibleW(IntPtr handle, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] pathImages, int imageQty);

        /// <summary>
        /// Print image file dirctly
        /// </summary>
        /// <param name="handle">handle</param>
        /// <param name="filePath">file path</param>
        /// <param name="scaleMode">scale mode 0 no scale 1 normal scale 2 double scale</param>
        /// <returns></returns>
        [DllImport("HprtPrinter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrtPrintImage(IntPtr handle, string filePath, int scaleMode);      
        #endregion 
    }
}
