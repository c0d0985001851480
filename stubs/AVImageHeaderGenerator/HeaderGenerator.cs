/*
 * A small working replacement of the AVImageHeaderGenerator library, written from the members
 * SDCardView's ImageStreamer calls. The camera sends bare frames: an H.264 slice NAL unit, or
 * JPEG scan data. These classes build the stream headers that go before them: SPS and PPS for
 * H.264, and SOI, DQT, SOF0, DHT and SOS for a baseline JPEG with the standard tables (ITU-T T.81
 * Annex K).
 */
using System;
using System.Collections.Generic;

namespace AVImageHeaderGenerator
{
    public static class H264Header
    {
        private static readonly byte[] StartCode = { 0x00, 0x00, 0x00, 0x01 };

        // For an I-frame: start code, SPS, start code, PPS, start code. Otherwise a start code
        // alone. The slice NAL unit follows.
        public static byte[] GetHeader(uint width, uint height, bool bIsIFrame)
        {
            List<byte> header = new List<byte>();
            if (bIsIFrame)
            {
                uint mbWidth = (width + 15) / 16;
                uint mbHeight = (height + 15) / 16;
                BitWriter sps = new BitWriter();
                sps.Bits(0x42C01E, 24); // profile_idc 66, constraint_set0 and 1, level_idc 30
                sps.Ue(0); // seq_parameter_set_id
                sps.Ue(0); // log2_max_frame_num_minus4
                sps.Ue(2); // pic_order_cnt_type
                sps.Ue(1); // max_num_ref_frames
                sps.Bits(0, 1); // gaps_in_frame_num_value_allowed_flag
                sps.Ue(mbWidth - 1); // pic_width_in_mbs_minus1
                sps.Ue(mbHeight - 1); // pic_height_in_map_units_minus1
                sps.Bits(3, 2); // frame_mbs_only_flag, direct_8x8_inference_flag
                bool bCrop = (width % 16 != 0) || (height % 16 != 0);
                sps.Bits(bCrop ? 1u : 0u, 1);
                if (bCrop)
                {
                    // Crop units are two pixels in 4:2:0 frames.
                    sps.Ue(0);
                    sps.Ue((mbWidth * 16 - width) / 2);
                    sps.Ue(0);
                    sps.Ue((mbHeight * 16 - height) / 2);
                }
                sps.Bits(0, 1); // vui_parameters_present_flag
                BitWriter pps = new BitWriter();
                pps.Ue(0); // pic_parameter_set_id
                pps.Ue(0); // seq_parameter_set_id
                pps.Bits(0, 2); // entropy_coding_mode_flag (CAVLC), bottom_field_pic_order_in_frame_present_flag
                pps.Ue(0); // num_slice_groups_minus1
                pps.Ue(0); // num_ref_idx_l0_default_active_minus1
                pps.Ue(0); // num_ref_idx_l1_default_active_minus1
                pps.Bits(0, 3); // weighted_pred_flag, weighted_bipred_idc
                pps.Se(0); // pic_init_qp_minus26
                pps.Se(0); // pic_init_qs_minus26
                pps.Se(0); // chroma_qp_index_offset
                pps.Bits(4, 3); // deblocking_filter_control_present 1, constrained_intra_pred 0, redundant_pic_cnt_present 0
                header.AddRange(StartCode);
                AddNalUnit(header, 0x67, sps.TrailingBits());
                header.AddRange(StartCode);
                AddNalUnit(header, 0x68, pps.TrailingBits());
            }
            header.AddRange(StartCode);
            return header.ToArray();
        }

        // A start code and an access unit delimiter (primary_pic_type 7).
        public static byte[] GetDelimiter()
        {
            return new byte[] { 0x00, 0x00, 0x00, 0x01, 0x09, 0xF0 };
        }

        // Writes the NAL header byte and the RBSP, with an emulation prevention byte after any two
        // zero bytes that are followed by a byte of 3 or less.
        private static void AddNalUnit(List<byte> output, byte nalHeader, byte[] rbsp)
        {
            output.Add(nalHeader);
            int zeros = 0;
            foreach (byte b in rbsp)
            {
                if (zeros == 2 && b <= 3)
                {
                    output.Add(0x03);
                    zeros = 0;
                }
                output.Add(b);
                zeros = (b == 0) ? zeros + 1 : 0;
            }
        }

        private class BitWriter
        {
            private List<byte> bytes = new List<byte>();
            private int bitCount;

            public void Bits(uint value, int count)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    if (bitCount % 8 == 0)
                    {
                        bytes.Add(0);
                    }
                    if (((value >> i) & 1) != 0)
                    {
                        bytes[bytes.Count - 1] |= (byte)(0x80 >> (bitCount % 8));
                    }
                    bitCount++;
                }
            }

            // Exp-Golomb: as many zeros as value+1 has bits after its top one, then value+1.
            public void Ue(uint value)
            {
                uint code = value + 1;
                int length = 0;
                while ((code >> (length + 1)) != 0)
                {
                    length++;
                }
                Bits(0, length);
                Bits(code, length + 1);
            }

            public void Se(int value)
            {
                Ue(value > 0 ? (uint)(2 * value - 1) : (uint)(-2 * value));
            }

            public byte[] TrailingBits()
            {
                Bits(1, 1);
                while (bitCount % 8 != 0)
                {
                    Bits(0, 1);
                }
                return bytes.ToArray();
            }
        }
    }

    public static class JpegHeader
    {
        // The standard quantization tables (T.81 K.1 and K.2) in natural order, row by row.
        private static readonly byte[] LuminanceQuant =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55,
            14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92,
            49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99
        };

        private static readonly byte[] ChrominanceQuant =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99,
            24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99
        };

        // Code counts per length 1..16 of the standard Huffman tables (T.81 K.3 to K.6).
        private static readonly byte[] DcLuminanceBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcChrominanceBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        private static readonly byte[] AcLuminanceBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7D };
        private static readonly byte[] AcChrominanceBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };

        // The AC symbol lists start with these values; the rest of each list is every other
        // run/size symbol in increasing order, as in the standard's tables.
        private static readonly byte[] AcLuminanceFirst =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xA1, 0x08, 0x23, 0x42, 0xB1, 0xC1, 0x15, 0x52, 0xD1, 0xF0,
            0x24, 0x33, 0x62, 0x72, 0x82
        };

        private static readonly byte[] AcChrominanceFirst =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
            0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xA1, 0xB1, 0xC1, 0x09, 0x23, 0x33, 0x52, 0xF0,
            0x15, 0x62, 0x72, 0xD1, 0x0A, 0x16, 0x24, 0x34, 0xE1, 0x25, 0xF1
        };

        // SOI, DQT, SOF0 (Y 2x2, Cb and Cr 1x1), DHT and SOS for a baseline 4:2:0 JPEG; the scan
        // data follows.
        public static byte[] GetHeader(ushort width, ushort height, byte quality)
        {
            List<byte> header = new List<byte> { 0xFF, 0xD8 };

            header.AddRange(new byte[] { 0xFF, 0xDB, 0x00, 0x84 });
            AddQuantTable(header, 0, LuminanceQuant, quality);
            AddQuantTable(header, 1, ChrominanceQuant, quality);

            header.AddRange(new byte[] { 0xFF, 0xC0, 0x00, 0x11, 0x08 });
            header.AddRange(new byte[] { (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width });
            header.AddRange(new byte[] { 0x03, 0x01, 0x22, 0x00, 0x02, 0x11, 0x01, 0x03, 0x11, 0x01 });

            header.AddRange(new byte[] { 0xFF, 0xC4, 0x01, 0xA2 });
            AddHuffmanTable(header, 0x00, DcLuminanceBits, new byte[0]);
            AddHuffmanTable(header, 0x10, AcLuminanceBits, AcLuminanceFirst);
            AddHuffmanTable(header, 0x01, DcChrominanceBits, new byte[0]);
            AddHuffmanTable(header, 0x11, AcChrominanceBits, AcChrominanceFirst);

            header.AddRange(new byte[] { 0xFF, 0xDA, 0x00, 0x0C, 0x03, 0x01, 0x00, 0x02, 0x11, 0x03, 0x11, 0x00, 0x3F, 0x00 });
            return header.ToArray();
        }

        // The table scaled by the IJG quality rule, written in zigzag order.
        private static void AddQuantTable(List<byte> output, byte id, byte[] table, byte quality)
        {
            int q = Math.Min(Math.Max((int)quality, 1), 100);
            int scale = q < 50 ? 5000 / q : 200 - 2 * q;
            output.Add(id);
            for (int sum = 0; sum < 15; sum++)
            {
                for (int i = 0; i <= sum; i++)
                {
                    int row = (sum % 2 == 1) ? i : sum - i;
                    int column = sum - row;
                    if (row < 8 && column < 8)
                    {
                        int value = (table[row * 8 + column] * scale + 50) / 100;
                        output.Add((byte)Math.Min(Math.Max(value, 1), 255));
                    }
                }
            }
        }

        private static void AddHuffmanTable(List<byte> output, byte classAndId, byte[] bits, byte[] firstSymbols)
        {
            output.Add(classAndId);
            output.AddRange(bits);
            if ((classAndId & 0x10) == 0)
            {
                // DC: the categories 0 to 11.
                for (byte i = 0; i < 12; i++)
                {
                    output.Add(i);
                }
                return;
            }
            output.AddRange(firstSymbols);
            for (int symbol = 0; symbol < 256; symbol++)
            {
                bool bIsSymbol = (symbol & 0x0F) >= 1 && (symbol & 0x0F) <= 10 || symbol == 0x00 || symbol == 0xF0;
                if (bIsSymbol && Array.IndexOf(firstSymbols, (byte)symbol) < 0)
                {
                    output.Add((byte)symbol);
                }
            }
        }
    }
}
