/*
 * Enumerations shared by the device configuration, the Modbus device and the views: value widths,
 * value and holder kinds, input kinds, orders and their record fields, device types and serial and
 * connection settings.
 */
namespace DeviceConfigurator.Enums
{
    /// <summary>
    /// Width of a value in bits; Infinity marks a value that holds no register data.
    /// </summary>
    public enum EndIndex
    {
        /// <summary>
        /// The number is the width in bits. Values below 16 bits share registers, packed from the
        /// lowest bit up, so a Double followed by a Quatro fills bits 0–1 and 2–5 of one register.
        /// </summary>
        Single = 1,
        Double = 2,
        Triple = 3,
        Quatro = 4,
        Octa = 8,
        Dec = 10,
        Hexa = 16,
        DblHexa = 32,
        /// <summary>
        /// Values of this width are left out of RegistersCount and GetRegisterValues, though the
        /// holder still calls their ParseData.
        /// </summary>
        Infinity = 1025
    }

    /// <summary>
    /// The member names are the element names of the saved connection settings. LoadData skips an
    /// element whose name no longer parses, so renaming a member loses that setting from saved
    /// workspaces.
    /// </summary>
    public enum DeviceDataType
    {
        User,
        DevType,
        DevTypeName,
        AppVersion,
        Mutation,
        DevAddress,
        ConnectionType,
        AddressTCP,
        PortTCP,
        PortRTU,
        SpeedRTU,
        ParityRTU,
        AnswerTime,
        RetryCount,
        TransmissionBreak,
        DisplayRefreshTime,
        CanChangeSettings,
        Tamper
    }

    public enum DeviceDataHolderType
    {
        /// <summary>
        /// UserData has this same value, so the two are one holder kind: a lookup by either finds
        /// the same holder, and a switch cannot have a case for both.
        /// </summary>
        ConnectionData,
        InfosData,
        GraphicData,
        Order,
        User,
        TimeCorrectionData,
        LastChartIndexData,
        LastFailureIndexData,
        LastTemperatureChartIndexData,
        /// <summary>
        /// The user's connection settings: the holder that survives reconnects.
        /// </summary>
        UserData = ConnectionData
    }

    public enum DataType
    {
        StringDataType,
        NumericDataType,
        BoolDataType,
        EnumDataType,
        Dictionary
    }

    public enum DeviceDataInputType
    {
        numeric,
        nspin,
        enumT,
        dict,
        text,
        checkT,
        info
    }

    public enum OrderType
    {
        MemoryRead,
        ShortFailureRaport,
        SpecialFunc
    }

    public enum OrderSubType
    {
        Chart,
        BatteryChart,
        Events,
        Screen,
        AkkuTest
    }

    /// <summary>
    /// Declaration order is the field order of the old 32-byte log record.
    /// </summary>
    public enum RecordElementType
    {
        Sec, Type, InOut, ErrorAlarm,
        uacSr, UacMin, UacMax,
        Uaux1Sr, Uaux1Min, Uaux1Max, Uaux2Sr, Uaux2Min, Uaux2Max,
        IauxSr, IauxMin, IauxMax,
        UakuSr, UakuMin, UakuMax, TakuSr, TakuMin, TakuMax,
        Raku, Ucnv, Crc,
        Iaux10Sr, Iaux10Min, Iaux10Max,
        UauxSr, UauxMin, UauxMax, Uaku,
        UcnvPSBEN, UoutPSBEN,
        MiliVolt, MiliAmper, MiliOhm,
        Aux1New, Aux1NewMin, Aux1NewMax, Aux2New, Aux2NewMin, Aux2NewMax,
        UBat, UBatMin, UBatMax, Ild, IldMin, IldMax, Ibat, IbatMin, IbatMax, Rbat, Tbat, TbatMin, TbatMax,
        Temp, Pusty, ShortSec, ShortFlag, ShortPowerInterrupt, NewSec, Signal
    }

    /// <summary>
    /// The device's type codes, as read from its DevType register.
    /// </summary>
    public enum PulsarDeviceType
    {
        PSBEN = 1,
        EN54 = 2,
        EN54C = 3,
        DSO = 4,
        TERMINAL = 5
    }

    public enum CreateDeviceType
    {
        OldType,
        EN54C,
        DSO
    }

    public enum DiagnosticEventType
    {
        Info,
        Error,
        Input,
        Output
    }

    public enum BaudRates
    {
        Baud9600 = 9600,
        Baud19200 = 19200,
        Baud38400 = 38400,
        Baud57600 = 57600,
        Baud115200 = 115200
    }

    public enum ParityType
    {
        None,
        OddParity,
        Parity
    }

    /// <summary>
    /// PulsarDeviceDataModel compares the text of the ConnectionType value with the RTU name, and
    /// takes any other text as TCP/IP.
    /// </summary>
    public enum PulsarDeviceConnectionType
    {
        TCPIP,
        RTU
    }
}
