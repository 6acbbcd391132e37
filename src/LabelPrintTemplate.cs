namespace Cyrera
{
    /// <summary>
    /// Definicja wymiarów etykiety.
    /// </summary>
    public class LabelPrintTemplate
    {
        /// <summary>
        /// Starts as an empty string, so reading Name never yields null unless a caller assigns
        /// null.
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// Szerokość w cm.
        /// </summary>
        public double WidthCm { get; set; }

        /// <summary>
        /// Wysokość w cm.
        /// </summary>
        public double HeightCm { get; set; }

        /// <summary>
        /// This flag has no effect on WidthDip or HeightDip, which convert centimetres at 96 units
        /// per inch; for example, 2.54 cm becomes 96.
        /// </summary>
        public bool IsThermal { get; set; } = false; // Czy to drukarka termiczna (z rolki)

        /// <summary>
        /// Szerokość w DIP (WPF Units - 1/96 cala).
        /// </summary>
        public double WidthDip => (WidthCm / 2.54) * 96.0;

        /// <summary>
        /// Wysokość w DIP (WPF Units - 1/96 cala).
        /// </summary>
        public double HeightDip => (HeightCm / 2.54) * 96.0;
    }
}
