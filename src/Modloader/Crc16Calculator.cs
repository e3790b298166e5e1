/*
 * Computes a CRC-16 with polynomial 0x1021 one bit at a time. Each data byte is shifted in from
 * the low end, most significant bit first. GetCrc16 reads the result without disturbing the
 * running state, so AddByte calls may continue afterwards.
 */
using System;

namespace Modloader
{
    class Crc16Calculator
    {
        private UInt16 checksum;                  /* Current checksum */

        public Crc16Calculator(UInt16 initialValue)
        {
            this.checksum = initialValue;
        }

        public Crc16Calculator(Crc16Calculator aCrc16Calculator)
        {
            this.checksum = aCrc16Calculator.checksum;
        }

        public UInt16 GetCrc16()
        {
            // Work on a copy: feeding the two zero bytes that push the last data bits through must
            // not change this instance's running checksum.
            Crc16Calculator tempCalculator = new Crc16Calculator(this);
            tempCalculator.AddByte(0);                        /* Flush   */
            tempCalculator.AddByte(0);                        /* registers */
            return tempCalculator.checksum;
        }

        public void AddByte(byte aByte)
        {
            for(int i = 0; i < 8; i++) 
            {
                UInt16 last_bit;
                last_bit = checksum;
                // The bit leaving the top of the checksum was saved in last_bit; when it is 1, the
                // polynomial is XORed in after the new data bit enters.
                checksum <<= 1;
                if ((aByte & 0x80) != 0)
                {
                    checksum |= 1;
                }
                if ((last_bit & 0x8000) != 0)
                {
                    checksum ^= 0x1021;
                }
                aByte <<= 1;
            }
        }
    }
}
