using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace APISerialPort
{
    /// <summary>
    /// WINAPI constants.
    /// </summary>
    internal enum APIConstants : uint
    {
        /// <summary>
        /// Object signalled.
        /// </summary>
        WAIT_OBJECT_0 = 0,
        /// <summary>
        /// Abandoned.
        /// </summary>
        WAIT_ABANDONED = 0x00000080,
        /// <summary>
        /// Abandoned.
        /// </summary>
        WAIT_ABANDONED_0 = 0x00000080,
        /// <summary>
        /// Wait failed
        /// </summary>
        WAIT_FAILED = 0xFFFFFFFF,
        /// <summary>
        /// Infinite wait
        /// </summary>
        INFINITE = 0xFFFFFFFF
    }

    /// <summary>
    /// These are the Windows error codes that the port code compares against after a failed API
    /// call.
    /// </summary>
    internal enum APIErrors
    {
    	/// <summary>
        /// File not found.
        /// </summary>
        ERROR_FILE_NOT_FOUND = 2,
        /// <summary>
        /// Invalid path name.
        /// </summary>
        ERROR_INVALID_NAME = 123,
        /// <summary>
        /// Access denied.
        /// </summary>
        ERROR_ACCESS_DENIED = 5,
        /// <summary>
        /// Invalid handle.
        /// </summary>
        ERROR_INVALID_HANDLE = 6,
        /// <summary>
        /// IO pending.
        /// </summary>
        ERROR_IO_PENDING = 997
    }

    /// <summary>
    /// Communication escape functions.
    /// </summary>
    internal enum CommEscapes : uint
    {
        SETXOFF = 1,
        SETXON = 2,
        SETRTS = 3,
        CLRRTS = 4,
        SETDTR = 5,
        CLRDTR = 6,
        SETBREAK = 8,
        CLRBREAK = 9,
        SETIR = 10,
        CLRIR = 11
    }

    /// <summary>
    /// COMMPROP initialization flag.
    /// </summary>
    [Flags]
    internal enum CPS : uint
    {
        /// <summary>
        /// This is a fixed marker value written into a COMMPROP structure before it is passed to
        /// the driver.
        /// </summary>
        COMMPROP_INITIALIZED = 0xE73CF52E
    }

    /// <summary>
    /// Different types of data bits.
    /// </summary>
    [Flags]
    internal enum DB : int
    {
        /// <summary>
        /// These are capability bits reported by the driver, so several may be set at once.
        /// </summary>
        DATABITS_5 = 0x0001,
        DATABITS_6 = 0x0002,
        DATABITS_7 = 0x0004,
        DATABITS_8 = 0x0008,
        DATABITS_16 = 0x0010,
        DATABITS_16X = 0x0020
    }

    /// <summary>
    /// Types of events that can be called.
    /// </summary>
    internal enum EventFlags : int
    {
        EVENT_PULSE = 0x00000001,
        EVENT_RESET = 0x00000002,
        EVENT_SET = 0x00000003
    }

    /// <summary>
    /// Serial port messages that are passed back.
    /// </summary>
    [Flags]
    public enum SerialPinChanges : int
    {
        /// <summary>
        /// Change of state on CTS pin.
        /// </summary>
        [Description("CTS Changed")]
        CtsChanged = 8,
        /// <summary>
        /// Change of state on DsR
        /// </summary>
        [Description("DSR Changed")]
        DsrChanged = 16,
        /// <summary>
        /// Change of state on CD
        /// </summary>
        [Description("CD Changed")]
        CDChanged = 32,
        /// <summary>
        /// Serial break
        /// </summary>
        [Description("Break")]
        Break = 64,
        /// <summary>
        /// Ring signal.
        /// </summary>
        [Description("Ring")]
        Ring = 256
    }

    #region SerialConstructors

    /// <summary>
    /// flags defining the getable properties of the serial port driver
    /// </summary>
    [Flags]
    public enum SEP : int
    {
        /// <summary>
        /// This is a serial COM port
        /// </summary>
        SEP_SERIALCOMM = 1
    }

    /// <summary>
    /// Provider capability flags
    /// </summary>
    [Flags]
    internal enum PCF : int
    {
        /// <summary>
        /// DTR/DSR handshaking can be set.
        /// </summary>
        PCF_DTRDSR = 0x0001,
        /// <summary>
        /// RTS handshaking on serial driver can be set.
        /// </summary>
        PCF_RTSCTS = 0x0002,
        /// <summary>
        /// RLSD handshaking on serial driver can be set.
        /// </summary>
        PCF_RLSD = 0x0004,
        /// <summary>
        /// Driver checks parity
        /// </summary>
        PCF_PARITY_CHECK = 0x0008,
        /// <summary>
        /// XON/XOFF handshaking can be set.
        /// </summary>
        PCF_XONXOFF = 0x0010,
        /// <summary>
        /// Set XON/XOFF chars in driver.
        /// </summary>
        PCF_SETXCHAR = 0x0020,
        /// <summary>
        /// Timeouts can be set.
        /// </summary>
        PCF_TOTALTIMEOUTS = 0x0040,
        /// <summary>
        /// Interval timeouts can be set.
        /// </summary>
        PCF_INTTIMEOUTS = 0x0080,
        /// <summary>
        /// Special characters for XON/XOFF can be set.
        /// </summary>
        PCF_SPECIALCHARS = 0x0100,
        /// <summary>
        /// Unknown
        /// </summary>
        PCF_16BITMODE = 0x0200
    }

    /// <summary>
    /// OVERLAPPED Structure.
    /// </summary>
    internal struct OVERLAPPED
    {
        /// <summary>
        /// The field order and sizes must match the native OVERLAPPED layout, because the structure
        /// is passed to overlapped I/O calls.
        /// </summary>
        internal UIntPtr Internal;
        internal UIntPtr InternalHigh;
        internal UInt32 Offset;
        internal UInt32 OffsetHigh;
        internal IntPtr hEvent;
    }

    /// <summary>
    /// Special COMMPROP constants
    /// </summary>
    [Flags]
    internal enum SP : int
    {
        /// <summary>
        /// Parity can be set
        /// </summary>
        SP_PARITY = 0x0001,
        /// <summary>
        /// Baud rate can be set
        /// </summary>
        SP_BAUD = 0x0002,
        /// <summary>
        /// Data bits can be set
        /// </summary>
        SP_DATABITS = 0x0004,
        /// <summary>
        /// Stop bits can be set
        /// </summary>
        SP_STOPBITS = 0x0008,
        /// <summary>
        /// Handshaking can be set
        /// </summary>
        SP_HANDSHAKING = 0x0010,
        /// <summary>
        /// Parity error checking
        /// </summary>
        SP_PARITY_CHECK = 0x0020,
        /// <summary>
        /// Received line signal detect.
        /// </summary>
        SP_RLSD = 0x0040
    }

    /// <summary>
    /// Types of serial stop bits and parity
    /// </summary>
    [Flags]
    internal enum SB : int
    {
        /// <summary>
        /// 1 stop bit - pretty standard
        /// </summary>
        STOPBITS_10 = 0x0001 << 16,
        /// <summary>
        /// 1.5 stop bits
        /// </summary>
        STOPBITS_15 = 0x0002 << 16,
        /// <summary>
        /// 2 stop bits
        /// </summary>
        STOPBITS_20 = 0x0004 << 16,
        /// <summary>
        /// No parity checking
        /// </summary>
        PARITY_NONE = 0x0100 << 16,
        /// <summary>
        /// Add parity bit so that there are an odd number of 1's in the frame
        /// </summary>
        PARITY_ODD = 0x0200 << 16,
        /// <summary>
        /// Add parity bit so that there are an even number of 1's in the frame
        /// </summary>
        PARITY_EVEN = 0x0400 << 16,
        /// <summary>
        /// Parity bit is always set
        /// </summary>
        PARITY_MARK = 0x0800 << 16,
        /// <summary>
        /// Parity bit is always clear
        /// </summary>
        PARITY_SPACE = 0x1000 << 16
    }

    /// <summary>
    /// Event message flags that are passed back to the class
    /// </summary>
    [Flags]
    public enum CommEventFlags: int
    { 
        /// <summary>
        /// ALLPC covers bits 0x0001 through 0x0100; ALLCE also covers the higher bits up to POWER.
        /// </summary>
        NONE = 0, 
        /// <summary>
        /// A character wass recieved and placed in the input buffer
        /// </summary>
        RXCHAR = 0x0001, 
        /// <summary>
        /// A character has received and place in the event character buffer.
        /// </summary>
        RXFLAG = 0x0002, 
        /// <summary>
        /// The output buffer went empty.
        /// </summary>
        TXEMPTY = 0x0004,
        /// <summary>
        /// The CTS (clear-to-send) signal changed state.
        /// </summary>
        CTS = 0x0008,
        /// <summary>
        /// The DSR (data-set-ready) signal changed state.
        /// </summary>
        DSR = 0x0010, 
        /// <summary>
        /// The RLSD (receive-line-signal-detect) signal changed state.
        /// </summary>
        RLSD = 0x0020,
        /// <summary>
        /// A BREAK was detected. 
        /// </summary>
        BREAK = 0x0040,
        /// <summary>
        /// A line-state error. 
        /// </summary>
        ERR = 0x0080,
        /// <summary>
        /// A ring indicator was detected. 
        /// </summary>
        RING = 0x0100,
        /// <summary>
        /// A printer error occurred. 
        /// </summary>
        PERR = 0x0200,
        /// <summary>
        /// Receive buffer is 80 percent full. 
        /// </summary>
        RX80FULL = 0x0400,
        /// <summary>
        /// Provider specific event 1. 
        /// </summary>
        EVENT1 = 0x0800,
        /// <summary>
        /// Provider specific event 2. 
        /// </summary>
        EVENT2 = 0x1000,
        /// <summary>
        /// CE flags
        /// </summary>
        [Description("Power")]
        POWER = 0x2000,
        /// <summary>
        /// CE flags
        /// </summary>
		ALLCE = 0x3FFF,
        /// <summary>
        /// PC flags
        /// </summary>
        ALLPC = 0x01FF
    }

    /// <summary>
    /// COMSTAT structure
    /// </summary>
    internal struct COMSTAT
    {
        /// <summary>
        /// The layout must match the native COMSTAT structure: a bitfield word followed by the
        /// input and output queue counts.
        /// </summary>
        internal Int32 BitFields;
        internal Int32 cbInQue;
        internal Int32 cbOutQue;
    }

    /// <summary>
    /// CommError event message flags that are passed back to the class
    /// </summary>
    [Flags]
    public enum CommErrorFlags: int
    { 
        /// <summary>
        /// Receive Queue Overflow
        /// </summary>
        RXOVER = 0x01,
        /// <summary>
        /// Overflow Error
        /// </summary>
        OVERRUN = 0x02,
        /// <summary>
        /// Parity Error
        /// </summary>
        RXPARITY = 0x04,
        /// <summary>
        /// Framing Error
        /// </summary>
        FRAME = 0x08,
        /// <summary>
        /// Break detected
        /// </summary>
        BREAK = 0x10,
        /// <summary>
        /// Transmit Queue is full
        /// </summary>
		TXFULL = 0x0100,
        /// <summary>
        /// I/O Error
        /// </summary>
        IOE = 0x0400,
        /// <summary>
        /// Requested mode unsupported
        /// </summary>
		MODE = 0x8000
    }

    /// <summary>
    /// Handshake Method
    /// </summary>
    public enum Handshake:int
    {
        /// <summary>
        /// No handshaking
        /// </summary>
        [Description("None")]
        None = 0,
        /// <summary>
        /// XonXoff
        /// </summary>
        [Description("Xon/Xoff")]
        XOnXOff,
        /// <summary>
        /// RTS Handshake Method
        /// </summary>
        [Description("RTS")]
        RequestToSend,
        /// <summary>
        /// RTS/Xon-Xoff Handshake Method
        /// </summary>
        [Description("Xon/RTS")]
        RequestToSendXOnXOff
    }

    /// <summary>
    /// Parity
    /// </summary>
    public enum Parity:int
    {
        /// <summary>
        /// None
        /// </summary>
        none = 0,
        /// <summary>
        /// Odd
        /// </summary>
        odd,
        /// <summary>
        /// Even
        /// </summary>
        even,
        /// <summary>
        /// Mark
        /// </summary>
        mark,
        /// <summary>
        /// Space
        /// </summary>
        space
    }

    /// <summary>
    /// RTS Control Flow
    /// </summary>
    public enum RTSControlFlows
    {
        /// <summary>
        /// No RTS control
        /// </summary>
        disable,
        /// <summary>
        /// Assert at once
        /// </summary>
        enable,
        /// <summary>
        /// Handshake on RTS
        /// </summary>
        handshake,
        /// <summary>
        /// Toggle mode - byte by byte
        /// </summary>
        toggle
    }

    /// <summary>
    /// Power control mode for the DTR pin
    /// </summary>
    public enum DTRControlFlows
    {
        /// <summary>
        /// Disable DTR pin
        /// </summary>
        disable,
        /// <summary>
        /// Assert immediately
        /// </summary>
        enable,
        /// <summary>
        /// Handshake using DTR pin
        /// </summary>
        handshake
    }

    /// <summary>
    /// Baud rates available
    /// </summary>
    [Flags]
    public enum BAUD : int
    {
        /// <summary>
        /// Supports 75 baud
        /// </summary>
        BAUD_075 = 0x00000001,
        /// <summary>
        /// Supports 110 baud
        /// </summary>
        BAUD_110 = 0x00000002,
        /// <summary>
        /// Supports 134.5 baud
        /// </summary>
        BAUD_134_5 = 0x00000004,
        /// <summary>
        /// Supports 150 baud
        /// </summary>
        BAUD_150 = 0x00000008,
        /// <summary>
        /// Supports 300 baud
        /// </summary>
        BAUD_300 = 0x00000010,
        /// <summary>
        /// Supports 600 baud
        /// </summary>
        BAUD_600 = 0x00000020,
        /// <summary>
        /// Supports 1200 baud
        /// </summary>
        BAUD_1200 = 0x00000040,
        /// <summary>
        /// Supports 1800 baud
        /// </summary>
        BAUD_1800 = 0x00000080,
        /// <summary>
        /// Supports 2400 baud
        /// </summary>
        BAUD_2400 = 0x00000100,
        /// <summary>
        /// Supports 4800 baud
        /// </summary>
        BAUD_4800 = 0x00000200,
        /// <summary>
        /// Supports 7200 baud
        /// </summary>
        BAUD_7200 = 0x00000400,
        /// <summary>
        /// Supports 9600 baud
        /// </summary>
        BAUD_9600 = 0x00000800,
        /// <summary>
        /// Supports 14400 baud
        /// </summary>
        BAUD_14400 = 0x00001000,
        /// <summary>
        /// Supports 19200 baud
        /// </summary>
        BAUD_19200 = 0x00002000,
        /// <summary>
        /// Supports 38400 baud
        /// </summary>
        BAUD_38400 = 0x00004000,
        /// <summary>
        /// Supports 56K baud
        /// </summary>
        BAUD_56K = 0x00008000,
        /// <summary>
        /// Supports 128K baud
        /// </summary>
        BAUD_128K = 0x00010000,
        /// <summary>
        /// Supports 115200 baud
        /// </summary>
        BAUD_115200 = 0x00020000,
        /// <summary>
        /// Supports 57600 baud
        /// </summary>
        BAUD_57600 = 0x00040000,
        /// <summary>
        /// Unspecified
        /// </summary>
        BAUD_USER = 0x10000000
    }

    /// <summary>
    /// Basic types of serial ports that are supported
    /// </summary>
    public enum PST : int
    {
        /// <summary>
        /// RS232 serial port
        /// </summary>
        PST_RS232 = 0x00000001,
        /// <summary>
        /// RS422 serial port
        /// </summary>
        PST_RS422 = 0x00000003,
        /// <summary>
        /// RS423 serial port
        /// </summary>
        PST_RS423 = 0x00000004,
        /// <summary>
        /// RS449 serial port
        /// </summary>
        PST_RS449 = 0x00000005,
        /// <summary>
        /// Unspecified serial port
        /// </summary>
        PST_UNSPECIFIED = 0x00000000,
        /// <summary>
        /// Parallel port
        /// </summary>
        PST_PARALLELPORT = 0x00000002,
        /// <summary>
        /// Modem serial port
        /// </summary>
        PST_MODEM = 0x00000006,
        /// <summary>
        /// Fax serial port
        /// </summary>
        PST_FAX = 0x00000021,
        /// <summary>
        /// Scanner serial port
        /// </summary>
        PST_SCANNER = 0x00000022,
        /// <summary>
        /// Structure describes unspecified serial communications provider.
        /// </summary>
        PST_NETWORK_BRIDGE = 0x00000100,
        /// <summary>
        /// LAT protocol supported.
        /// </summary>
        PST_LAT = 0x00000101,
        /// <summary>
        /// TCP/IP Telnet protocol supported.
        /// </summary>
        PST_TCPIP_TELNET = 0x00000102,
        /// <summary>
        /// X.25 standards supported.
        /// </summary>
        PST_X25 = 0x00000103
    }

    #endregion SerialConstructors

    /// <summary>
    /// Possible received flags:
    /// ReceivedChars is a byte received and put on the input buffer
    /// EofReceived means the eof character was received and put in the
    /// input buffer
    /// </summary>
    [Flags]
    public enum SerialReceived : int
    {
        /// <summary>
        /// The Description text can be used to show the flag to the user.
        /// </summary>
        [Description("Received Chars")]
        ReceivedChars = 0x01,
        [Description("End of Receive")]
        EofReceived = 0x02
    }

    /// <summary>
    /// Handler for the ErrorReceivedEvent
    /// </summary>
    public delegate void SerialErrorEventHandler(object sender, SerialErrorEventArgs e);

    /// <summary>
    /// Event Arguments for the SerialErrorEvent (serial port).
    /// </summary>
    public class SerialErrorEventArgs : EventArgs
    {
        /// <summary>
        /// The eventcode passed.
        /// </summary>
        public CommErrorFlags EventType;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="EventType">The eventCode to fire.</param>
        public SerialErrorEventArgs(CommErrorFlags EventType)
            : base()
        {
            this.EventType = EventType;
        }
    }

    /// <summary>
    /// Event Arguments for the SerialReceivedEvent (serial port).
    /// </summary>
    public class SerialReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The eventcode passed.
        /// </summary>
        public SerialReceived EventType;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="EventType">The eventCode to fire.</param>
        public SerialReceivedEventArgs(SerialReceived EventType)
            : base()
        {
            this.EventType = EventType;
        }
    }

	/// <summary>
	/// Handler for the SerialPinChangedEvent
	/// </summary>
	public delegate void SerialPinChangedEventHandler(object sender, SerialPinChangedEventArgs e);

	/// <summary>
	/// Event Arguments for the SerialPinChangedEvent
	/// </summary>
	public class SerialPinChangedEventArgs : EventArgs
	{
		/// <summary>
		/// The eventcode passed.
		/// </summary>
		public CommEventFlags EventType;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="EventType">The eventCode to fire.</param>
		public SerialPinChangedEventArgs(CommEventFlags EventType)
			: base()
		{
			this.EventType = EventType;
		}
	}

    /// <summary>
    /// Modem status flags.
    /// </summary>
    [Flags]
    public enum CommModemStatusFlags : int
    {
        /// <summary>
        /// CTS is set.
        /// </summary>
        MS_CTS_ON = 0x0010,
        /// <summary>
        /// DSR is set.
        /// </summary>
        MS_DSR_ON = 0x0020,
        /// <summary>
        /// Ring Detector is set.
        /// </summary>
        MS_RING_ON = 0x0040,
        /// <summary>
        /// DCD Detector is set.
        /// </summary>
        MS_RLSD_ON = 0x0080
    }

}
