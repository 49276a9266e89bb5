/*
 * Holds one settings entry: two float-backed values exposed as decimals, a delay exposed as text,
 * and two integer colours, all starting at zero.
 */
namespace MicroBit
{
    public class CuteBotSettingsItem
    {
        private float _lE;
        private float _rE;
        private int _delay;
        private int _LColor;
        private int _RColor;

        /// <summary>
        /// Stored as float, so decimals with more than about seven significant digits read back
        /// rounded.
        /// </summary>
        public decimal lE
        {
            get => (decimal)_lE;
            set => _lE = (float)value;
        }
        public decimal rE
        {
            get => (decimal)_rE;
            set => _rE = (float)value;
        }
        public string delay
        {
            get => _delay.ToString();
            // int.Parse throws on null, non-numeric or out-of-range text, leaving the stored delay
            // unchanged.
            set => _delay = int.Parse(value);
        }
        public int LColor
        {
            get => _LColor;
            set => _LColor = value;
        }
        public int RColor
        {
            get => _RColor;
            set => _RColor = value;
        }
        
        public CuteBotSettingsItem()
        {
            _lE = 0;
            _rE = 0;
            _delay = 0;
            _LColor = 0;
            _RColor = 0;
        }
    }
}
