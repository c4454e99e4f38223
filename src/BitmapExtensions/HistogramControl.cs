/*
 * Builds per-channel histograms of a bitmap, and GDI+ colour matrices that stretch a byte range of
 * one or more channels to full intensity. ComputeHistogram reads every pixel as 32-bit ARGB. It
 * feeds each byte into one HistogramChannelData per channel, plus a channel for the mean of red,
 * green and blue. It then stores the finished HistogramData in the bitmap's Tag. Each channel
 * keeps raw bucket counts and works out its peak count and occupied bucket range lazily, after any
 * Add. getColorMatrix maps a min to max range, given in 0 to 255 byte units, onto 0 to 1.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Linq;

namespace BitmapExtensions
{
    /// <summary>
    /// Bucket counts for one channel, one bucket per value. Copying the struct shares the bucket
    /// array but gives the copy its own cached values and dirty flag.
    /// </summary>
    public struct HistogramChannelData
    {
        public int[] histogramValues;
        int m_maxValue;
        int m_minClamp;
        int m_maxClamp;
        bool bDirty;

        public HistogramChannelData(int resolution)
        {
            histogramValues = new int[resolution];
            m_maxValue = 0;
            m_minClamp = resolution;
            m_maxClamp = 0;
            bDirty = true;
        }
        public int maxValue
        {
            get
            {
                if (bDirty)
                {
                    computeMaxValues();
                }
                return m_maxValue;
            }
        }
        public int minClamp
        {
            get
            {
                if (bDirty)
                {
                    computeMaxValues();
                }
                return m_minClamp;
            }
        }
        public int maxClamp
        {
            get
            {
                if (bDirty)
                {
                    computeMaxValues();                    
                }
                return m_maxClamp;
            }
        }

        /// <summary>
        /// p must lie in 0 to resolution - 1, or the array index throws IndexOutOfRangeException.
        /// Only the dirty flag is set here, so each Add costs one increment.
        /// </summary>
        public void Add(int p)
        {
            histogramValues[p]++;
            bDirty = true;
        } 

        /// <summary>
        /// In one pass over all buckets, maxValue becomes the largest count and minClamp the first
        /// non-empty index. maxClamp becomes one past the last non-empty index, so the range is
        /// minClamp inclusive to maxClamp exclusive. Counts {0,3,0,5,0} give 5, 1 and 4.
        /// </summary>
        void computeMaxValues()
        {            
            int resolution = histogramValues.Count();
            m_minClamp = resolution;
            m_maxClamp = 0;
            m_maxValue = 0;
            for (int i = 0; i < resolution; i++)
            {
                int val = histogramValues[i];
                if (val > 0)
                {
                    if (m_maxValue < val)
                    {
                        m_maxValue = val;
                    }
                    if (m_minClamp > i)
                    {
                        m_minClamp = i;
                    }
                    if (m_maxClamp < i+1)
                    {
                        m_maxClamp = i + 1;
                    }
                }
            }
            // Only an all-zero histogram leaves minClamp at resolution and maxClamp at 0, and it
            // then reports the range 0 to 1. With resolution 0 both stay 0.
            if (m_minClamp > m_maxClamp)
            {
                m_minClamp = 0;
                m_maxClamp = 1;
            }
            bDirty = false;
        }
    }

    /// <summary>
    /// R, G, B and A count raw channel bytes, and RGB counts the integer mean of red, green and
    /// blue, all at one resolution. pf keeps the source pixel format, which may differ from the
    /// ARGB layout the counts were read in.
    /// </summary>
    public struct HistogramData
    {
        public PixelFormat pf;
        public HistogramChannelData R;
        public HistogramChannelData G;
        public HistogramChannelData B;
        public HistogramChannelData A;
        public HistogramChannelData RGB;
        bool bAutoClamp;        

        public HistogramData(int resolution, bool autoClamp)
        {
            bAutoClamp = autoClamp;
            pf = PixelFormat.Undefined;
            R = new HistogramChannelData(resolution);
            G = new HistogramChannelData(resolution);
            B = new HistogramChannelData(resolution);
            A = new HistogramChannelData(resolution);
            RGB = new HistogramChannelData(resolution);
        }

        public bool autoClamp
        {
            get
            {
                return bAutoClamp;
            }
            set
            {
                bAutoClamp = value;
            }
        }
    }

    public static class Histogram
    {
        /// <summary>
        /// Rows are input R, G, B, A and a constant term, and columns are output R, G, B, A. GDI+
        /// scales components to 0..1, so rangeScale 255/(max-min) and rangeTranslate -min/(max-min)
        /// send byte min to 0 and max to 1. With min 50 and max 150 these are 2.55 and -0.5, so
        /// byte 100 becomes 0.5.
        /// </summary>
        public static ColorMatrix getColorMatrix(ImageChannelView channel, int min, int max)
        {                        
            float scale = 1.0f;
            // Equal bounds would divide by zero, so range becomes 1: rangeScale is then -255 and
            // rangeTranslate equals min.
            float range = (min == max) ? 1.0f : (float)(min - max);
            float rangeScale = -255.0f / range;
            float rangeTranslate = (float)min / range;
            // GrayScale gives each input a third of the scale, so each output is the stretched
            // mean of R, G and B.
            float scaledRange = rangeScale / 3.0f;
            float[][] colorMatrixElements;

            switch (channel)
            {
                // Single-channel views put the stretched channel only in its own output column.
                // The other colour outputs get just the translation term, and output alpha is set
                // to 1 by the constant row.
                case ImageChannelView.ChannelRed:
                    colorMatrixElements = new float[][]{                
                                new float[]{rangeScale, 0,0,0, 0},
                                new float[] {0,    0, 0, 0, 0},
                                new float[] {0,    0, 0, 0, 0},
                                new float[] {0,    0,    0, 0, 0},
                                new float[]{rangeTranslate, rangeTranslate, rangeTranslate, scale, scale}};
                    break;
                case ImageChannelView.ChannelGreen:
                    colorMatrixElements = new float[][]{                
                                new float[]{0, 0,0,0, 0},
                                new float[] {0,rangeScale, 0, 0, 0},
                                new float[] {0,    0, 0, 0, 0},
                                new float[] {0,    0,    0, 0, 0},
                                new float[]{rangeTranslate, rangeTranslate, rangeTranslate, scale, scale}};
                    break;
                case ImageChannelView.ChannelBlue:
                    colorMatrixElements = new float[][]{                
                                new float[]{0, 0,0,0, 0},
                                new float[] {0,0, 0, 0, 0},
                                new float[] {0,    0, rangeScale, 0, 0},
                                new float[] {0,    0,    0, 0, 0},
                                new float[]{rangeTranslate, rangeTranslate, rangeTranslate, scale, scale}};
                    break;
                // Input alpha is written to all three colour outputs, so transparency shows as
                // gray levels.
                case ImageChannelView.ChannelAlpha:
                    colorMatrixElements = new float[][]{                
                                new float[]{0, 0,0,0, 0},
                                new float[] {0,0, 0, 0, 0},
                                new float[] {0,    0, 0, 0, 0},
                                new float[] {rangeScale, rangeScale, rangeScale, 0, 0},
                                new float[]{rangeTranslate, rangeTranslate, rangeTranslate, scale, scale}};
                    break;
                // default shares this matrix, so any other enum value gives stretched RGB with
                // alpha forced to 1.
                case ImageChannelView.RGB: 
                default:
                    colorMatrixElements = new float[][]{                
                                new float[]{rangeScale, 0,0,0, 0},
                                new float[] {0,rangeScale, 0, 0, 0},
                                new float[] {0,    0, rangeScale, 0, 0},
                                new float[] {0,    0,    0, 0, 0},
                                new float[]{rangeTranslate, rangeTranslate, rangeTranslate, 1.0f, scale}};
                    break;
                // Input alpha passes through unchanged, and the constant row adds nothing to
                // alpha.
                case ImageChannelView.RGBA:
                    colorMatrixElements = new float[][]{                
                                new float[]{rangeScale, 0,0,0, 0},
                                new float[] {0,rangeScale, 0, 0, 0},
                                new float[] {0,    0, rangeScale, 0, 0},
                                new float[] {0,    0,    0, scale, 0},
                                new float[]{rangeTranslate, rangeTranslate, rangeTranslate, 0, scale}};
                    break;
                case ImageChannelView.GrayScale:
                    colorMatrixElements = new float[][]{                
                                new float[]{scaledRange, scaledRange,scaledRange,0, 0},
                                new float[] {scaledRange, scaledRange, scaledRange, 0, 0},
                                new float[] {scaledRange, scaledRange,scaledRange, 0, 0},
                                new float[] {0,    0,    0, 0, 0},
                                new float[]{rangeTranslate, rangeTranslate, rangeTranslate, 1.0f, scale}};
                    break;
            }

            return new ColorMatrix(colorMatrixElements);                
        }
        /// <summary>
        /// A null bitmap leaves Tag unchanged. resolution must be at least 256, since byte values
        /// up to 255 become bucket indices.
        /// </summary>
        public static void ComputeHistogram(this Bitmap bmp, int resolution)
        {            
            HistogramData histogramData = new HistogramData(resolution, false);            
            if (bmp != null)
            {
                histogramData.pf = bmp.PixelFormat;
                Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                // Requesting Format32bppArgb has GDI+ deliver every format as four bytes per
                // pixel, stored blue, green, red, alpha, which the loop below relies on.
                BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int bytes = bmpData.Height * bmpData.Stride;
                byte[] BGRA_Data = new byte[bytes];
                System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, BGRA_Data, 0, bytes);
                for (int i = 0; i < bytes; i += 4)
                {
                    byte blue = BGRA_Data[i];
                    byte green = BGRA_Data[i + 1];
                    byte red = BGRA_Data[i + 2];
                    byte alpha = BGRA_Data[i + 3];

                    histogramData.R.Add(red);
                    histogramData.G.Add(green);
                    histogramData.B.Add(blue);
                    histogramData.A.Add(alpha);
                    // The integer mean truncates: 10, 20 and 31 sum to 61 and land in bucket 20.
                    histogramData.RGB.Add((red + green + blue) / 3);
                }
                bmp.UnlockBits(bmpData);
                // Tag receives a boxed copy, and unboxing it yields yet another copy.
                bmp.Tag = histogramData;
            }            
        }
    }
}
