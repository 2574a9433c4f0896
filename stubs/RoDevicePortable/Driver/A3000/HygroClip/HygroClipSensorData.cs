// Stand-in for the calculations of the HygroClip sensor data record of the maker's driver library
// (namespace RoDevicePortable.Driver.A3000.HygroClip): humidity corrections and the PT100 default coefficients.
using Newtonsoft.Json;

namespace RoDevicePortable.Driver.A3000.HygroClip
{
    public partial class HygroClipSensorData
    {
        // Correction polynomials c0 + c1*x + c2*x^2 held by the probe; a device description may set them.
        [JsonProperty] private float[] A1Coefficients = new float[3];
        [JsonProperty] private float[] A2Coefficients = new float[3];
        [JsonProperty] private float[] TKCoefficients = new float[3];

        public float CalcA1(float raw) => Polynomial(A1Coefficients, raw);

        public float CalcA2(float value) => Polynomial(A2Coefficients, value);

        /// <summary>Temperature compensation: the value times a polynomial in the temperature.</summary>
        public float CalcTK(float value, float temperature) => value * Polynomial(TKCoefficients, temperature);

        /// <summary>PT100 A and B after IEC 60751: R(T) = R0 * (1 + A*T + B*T^2).</summary>
        public static float[] GetDefaultPT100Coefficients() => new[] { 3.9083E-3f, -5.775E-7f };

        private static float Polynomial(float[] c, float x) => c.Select((k, i) => k * MathF.Pow(x, i)).Sum();
    }
}
