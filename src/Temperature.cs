/*
 * Holds one labelled temperature reading with its lowest, current and highest values; the
 * constructor takes them in the order min, current, max.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class Temperature
    {
        public string Label;
        public double Min;
        public double Current;
        public double Max;

        public Temperature(
            string label,
            double min,
            double current,
            double max)
        {
            this.Label = label;
            this.Min = min;
            this.Current = current;
            this.Max = max;
        }
    }
}
