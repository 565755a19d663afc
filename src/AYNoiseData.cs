namespace SP48
{
    /// <summary>
    /// The AY's noise: a 17-bit shift register fed back from bits 0 and 3.
    /// </summary>
    public class AYNoiseData
    {
        private int _shiftRegister = 1;

        /// <summary>
        /// Shifts the register once and returns its output bit (0 or 1).
        /// </summary>
        public int NextNoiseValue()
        {
            int output = _shiftRegister & 1;
            int feedback = output ^ ((_shiftRegister >> 3) & 1);
            _shiftRegister = (_shiftRegister >> 1) | (feedback << 16);
            return output;
        }
    }
}
