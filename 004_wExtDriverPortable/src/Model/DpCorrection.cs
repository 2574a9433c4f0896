/*
 * Holds calibration points for dewpoint and temperature and applies them to a reading.
 * CorrectValue takes a list of SollIst points, each pairing a reference value with a measured
 * value, and adds the correction found at the reading's position along the reference axis. The
 * lookup position is clamped to the list's ends. An exact reference point is used directly;
 * otherwise the two neighbouring points go to Calculation.Lerp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using wDevicePortable.Model;

namespace wExtDriverPortable.Model
{
    public class DpCorrection
    {
        /// <summary>
        /// Both lists start empty, so CorrectValue returns readings unchanged until points are
        /// added.
        /// </summary>
        public DpCorrection()
        {
            this.Dewpoint = new();
            this.Temperature = new();
            this.LastCalDate = new DateTime(2000, 1, 1);
        }

        public string Name { get; set; }
        public System.Collections.Generic.List<SollIst> Dewpoint { get; set; }
        public System.Collections.Generic.List<SollIst> Temperature { get; set; }

        public DateTime LastCalDate { get; set; }

        /// <summary>
        /// Expects corrValues sorted ascending by ReferenceValue, because the first and last
        /// entries act as bounds and neighbours are picked by order. A null list throws at the
        /// Count check. Only the lookup is clamped, while ret keeps the original reading: with
        /// points at 0 and 10, a reading of 15 is looked up at 10 and gets that point's correction
        /// added to 15.
        /// </summary>
        public static float CorrectValue(System.Collections.Generic.List<SollIst> corrValues, float value)
        {
            float ret = value;
            if (float.IsNaN(value))
            {
                return float.NaN;
            }
            if (corrValues.Count == 0)
            {
                return ret;
            }
            else if (corrValues.Count == 1)
            {
                // A single point gives the same constant offset for every reading.
                return ret + corrValues[0].CorrectionValue;
            }

            if (value < corrValues[0].ReferenceValue)
            {
                value = corrValues[0].ReferenceValue;
            }

            if (value > corrValues[corrValues.Count - 1].ReferenceValue)
            {
                value = corrValues[corrValues.Count - 1].ReferenceValue;
            }

            SollIst same = corrValues.Where(cv => cv.ReferenceValue == value).FirstOrDefault();
            if (same != null)
            {
                return ret + same.CorrectionValue;
            }

            // After clamping and the exact-match check, the value lies strictly between two
            // points, so both lower and upper are found.
            SollIst lower = corrValues.Where(cv => cv.ReferenceValue < value).LastOrDefault();
            SollIst upper = corrValues.Where(cv => cv.ReferenceValue > value).FirstOrDefault();

            float f = Calculation.Lerp(lower.ReferenceValue, lower.CorrectionValue, upper.ReferenceValue, upper.CorrectionValue, value);
            return ret + f;
        }
        public class SollIst
        {
            public float ReferenceValue { get; set; }//目标值
            public float MeasuredValue { get; set; }//测量值
            public float CorrectionValue
            {
                get
                {
                    // Positive when the device reads low: reference 20.0 and measured 19.5 give
                    // +0.5.
                    return this.ReferenceValue - this.MeasuredValue;
                }
            }//修正值
        }
    }
}
