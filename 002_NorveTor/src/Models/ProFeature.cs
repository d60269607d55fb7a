using System;

namespace NorveTor.Models
{
    /// <summary>
    /// Each bit marks one feature; combine them with bitwise OR.
    /// </summary>
    [Flags]
    // IMPORTANT: The sequence must be unchanged as it is used to determine the ListView's ordering when show the job list.
    public enum ProFeature
    {
        // The following enumerations is corresponding to Ellemex Nsui task feature enumeration
        FeatureNone             = 0x0000,
        FeatureWeekly           = 0x0001,
        FeatureDaily            = 0x0002,
        FeatureMonthly          = 0x0004,
        FeatureContinuously     = 0x0008,
        FeatureNas              = 0x0010,
        FeatureCompress         = 0x0020,
		FeaturePassword			= 0x0040,
    }
}
