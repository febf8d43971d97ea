/*
 * Data shapes for push settings: a list of entries, each an integer Bit with a description, plus
 * one integer Value.
 */
using System.Collections.Generic;

namespace GPSTracking
{
    public class PushSettingsModel
    {
        public List<PushModel> types { get; set; }
        public int Value { get; set; }
    }

    public class PushModel
    {
        public int Bit { get; set; }
        public string Desc { get; set; }
    }
}
