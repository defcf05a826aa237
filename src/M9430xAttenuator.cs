namespace Agilent.Etms.DutDrivers.MBO
{
    /// <summary>
    /// The M9430x attenuators that AttenValue_dB and AttenLatchVal convert.
    /// </summary>
    public enum M9430xAttenuator
    {
        M9430xATTEN4,
        M9430xATTEN5,
        M9430xATTEN6,
        M9430xATTEN7,
        M9430xATTEN10,
        M9430xATTEN11,
        M9430xATTEN12,
        M9430xATTEN13,
        M9430xATTEN14,
        M9430xATTEN15,
        M9430xATTEN16
    }
}
