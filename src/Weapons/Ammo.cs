/*
 * Ammo amount clamped to the range 0 to Maximum, which can also be read and set as a fraction of
 * Maximum.
 */
using System;
using System.Linq;

namespace SquareHeroes.Weapons
{
    public class Ammo
    {
        private float amount;
        public float Amount
        {
            get { return amount; }
            // With Maximum 90, setting 120 stores 90 and setting -5 stores 0.
            set { amount = Math.Max(0, Math.Min(value, Maximum)); }
        }
        public float Maximum = 90;
        public float AmountAsRatio
        {
            get { return amount / Maximum; }
            // Goes through Amount, so it is clamped too; a ratio of 0.5 stores 45 when Maximum is
            // 90.
            set { Amount = value * Maximum; }
        }
        public void AddPercentage(float percent)
        {
            // percent is a fraction of Maximum: 0.25 adds 22.5 when Maximum is 90, and the result
            // is clamped.
            Amount += Maximum * percent;
        }
        public void Fill()
        {
            amount = Maximum;
        }
    }
}
