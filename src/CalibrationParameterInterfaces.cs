using System.Collections.Generic;
using System.Linq;
using Ol = OpenLayers.Base;

namespace CalibrationCommon
{
    /// <summary>
    /// Common settings that every calibration procedure reads.
    /// </summary>
    public interface ICalibrationParams
    {
        string Unit { get; }

        /// <summary>
        /// Half-width of the window around TargetValue that the first, untrimmed measurement must
        /// fall in.
        /// </summary>
        float SanityCheckLimit { get; }
        /// <summary>
        /// It has a setter, so a caller can change TargetValue between runs. Calibrate reads it
        /// fresh for each channel.
        /// </summary>
        float TargetValue { get; set; }
        /// <summary>
        /// Half-width of the window around TargetValue that the verified measurement must fall in
        /// to pass.
        /// </summary>
        float CalCheckLimit { get; }

        int SamplesToAverage { get; }
        double SampleRate { get; }

        GainEnum ChannelGain { get; }
        /// <summary>
        /// The actual gain passed to acquisition, as distinct from the ChannelGain index.
        /// </summary>
        double GainValue { get; }

        /// <summary>
        /// Channels are processed in list order, and a failure stops at the first failing entry.
        /// </summary>
        List<int> Channels { get; }

        bool DoSanityCheck { get; }
        bool DoPotInit { get; }

        /// <summary>
        /// When TestMode is true, TestModeResult picks whether the simulated outcome is Pass or
        /// Fail.
        /// </summary>
        bool TestMode { get; }
        CalResult TestModeResult { get; }
    }

    public interface ICurrentSenseCalibrationParams : ICalibrationParams
    {
        /// <summary>
        /// Requested excitation current. The instrument's read-back value, not this one, is what
        /// enters the calculation.
        /// </summary>
        float CurrentSourceValue { get; set; }
    }

    public interface ICurrentSourceCalibrationParams : ICalibrationParams
    {
        CurrentSource TargetCurrentSource { get; set; }
    }

    public interface IBridgeSupplyCalibrationParams : ICalibrationParams
    {
        BaseExpander TargetSensor { get; set; }
    }

    public interface IVoltageCalibrationParams  : ICalibrationParams
    {
        VoltageCalType CalType { get; }
    }

    public interface IVoltageInstrumentControl
    {
        float SetInputToValue(string unit, float value);
        float ReadInputActualValue(string unit);
    }

    /// <summary>
    /// This interface contains a list of the properties and methods needed to parameterize 
    /// any CJC calibration.
    /// Note that some of these methods are applicable only for the voltage based calibration
    /// methods for CJC.  The voltage based calibration method determines which ones are used.
    /// </summary>
    public interface ICjcCalibrationParams : ICalibrationParams
    {
        /// <summary>
        /// TC type used during calibration
        /// </summary>
        Ol.ThermocoupleType ThermocoupleType { get; set; }

        /// <summary>
        /// TC offset in voltage (volts) generated for every degree celsius away from 0.0 degrees
        /// this value is only used if the Cjc is being calibrated using a voltage source and not a thermocouple    
        /// </summary>
        double ThermocoupleOffset { get; set; }

        BaseExpander TargetSensor { get; set; }

    }

    /// <summary>
    /// This interface contains a list of the properties and methods needed to control the actual
    /// instrument during a CJC calibration operation.
    /// </summary>
    public interface ICJCInstrumentControl
    {
        float TargetTemperature { get; }
    }


}
