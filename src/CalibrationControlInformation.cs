/*
 * Defines the shared calibration choices (result codes, gain, base or expander target, current
 * source, voltage cal type) and small interfaces through which a calibration reads or sets one
 * instrument value.
 */
namespace CalibrationCommon
{
    public enum CalResult
    {
        /// <summary>
        /// Pass is zero, so a default CalResult reads as Pass, not Untested.
        /// </summary>
        Pass = 0,
        Fail = 0x1,
        Untested = 0x2,
    }

    public enum GainEnum
    { 
        One = 0,
        Five = 1,
        Fifty = 2,
    }

    public enum BaseExpander
    {
        Base = 0,
        Expander = 1,
    }


    public enum CurrentSource
    { 
        cs10uA = 0,
        cs425uA = 1,
    }

    public enum VoltageCalType
    {
        Offset = 0,
        Gain = 1,
    }

    public interface ICurrentSenseInstrumentControl
    {
        float CurrentSourceValue { get; set; }
    }

    public interface ICurrentSourceInstrumentControl
    {
        float ResistorValue { get; set; }
    }

    public interface IBridgeSupplyInstrumentControl
    {
        float ActualVoltageValue { get; set; }
    }

}
