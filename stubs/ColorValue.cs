// Stand-in for the colour value class of a WPF colour-picker library (WpfColorPicker.Base), which is not available here.
// Only the members the plug-in uses; the conversion to and from the device's 4 raw colour bytes is done for real.
using System;

namespace WpfColorPicker.Base
{
    /// <summary>
    /// A colour as its components. The device carries a colour as 4 raw bytes whose meaning depends
    /// on the colour kind:
    /// TunableWhite: [0..1] colour temperature in Kelvin, big-endian; [2..3] 0.
    /// RGB: [0] red, [1] green, [2] blue; [3] 0.
    /// RGBW: [0] red, [1] green, [2] blue, [3] white.
    /// XY: [0..1] x × 65535, [2..3] y × 65535, both big-endian (CIE 1931, 0..1).
    /// Other kinds carry no colour: FromRaw keeps the value, ToRaw gives 4 zero bytes.
    /// </summary>
    public class ColorValue
    {
        public byte Red { get; set; }

        public byte Green { get; set; }

        public byte Blue { get; set; }

        public byte White { get; set; }

        /// <summary>
        /// Colour temperature in Kelvin
        /// </summary>
        public ushort ColorTemperature { get; set; }

        /// <summary>
        /// CIE 1931 x coordinate, 0..1
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// CIE 1931 y coordinate, 0..1
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Takes the colour components of the given kind from 4 raw bytes
        /// </summary>
        public void FromRaw(ColorValueType type, byte[] raw)
        {
            switch (type)
            {
                case ColorValueType.TunableWhite:
                    ColorTemperature = (ushort)((raw[0] << 8) | raw[1]);
                    break;
                case ColorValueType.RGB:
                    Red = raw[0];
                    Green = raw[1];
                    Blue = raw[2];
                    break;
                case ColorValueType.RGBW:
                    Red = raw[0];
                    Green = raw[1];
                    Blue = raw[2];
                    White = raw[3];
                    break;
                case ColorValueType.XY:
                    X = ((raw[0] << 8) | raw[1]) / 65535.0;
                    Y = ((raw[2] << 8) | raw[3]) / 65535.0;
                    break;
            }
        }

        /// <summary>
        /// Gives the colour components of the given kind as 4 raw bytes
        /// </summary>
        public byte[] ToRaw(ColorValueType type)
        {
            byte[] raw = new byte[4];
            switch (type)
            {
                case ColorValueType.TunableWhite:
                    raw[0] = (byte)(ColorTemperature >> 8);
                    raw[1] = (byte)ColorTemperature;
                    break;
                case ColorValueType.RGB:
                    raw[0] = Red;
                    raw[1] = Green;
                    raw[2] = Blue;
                    break;
                case ColorValueType.RGBW:
                    raw[0] = Red;
                    raw[1] = Green;
                    raw[2] = Blue;
                    raw[3] = White;
                    break;
                case ColorValueType.XY:
                    ushort x = (ushort)Math.Round(X * 65535);
                    ushort y = (ushort)Math.Round(Y * 65535);
                    raw[0] = (byte)(x >> 8);
                    raw[1] = (byte)x;
                    raw[2] = (byte)(y >> 8);
                    raw[3] = (byte)y;
                    break;
            }
            return raw;
        }
    }
}
