/*
 * Checks and summarizes an external-flash image held by the DataFile base class, which is split
 * into six zones at fixed addresses from 0x10000000 up. A zone counts as present when 256 bytes
 * can be read at its start, and each public query tests presence first. Absent zones fall back to
 * a default: 0xFF bytes, 0xFFFF, zero size or a skipped check. Recipes, settings, fonts and images
 * open with checksum, signature and size words, while the two firmware zones keep their checksum
 * word after their image. Size queries depend on GetRecordIdsForZone, which expects records
 * ordered by address.
 */
using System;
using System.Collections.Generic;
using ConsolelogSpace;

namespace Modloader
{
    /// <summary>
    /// Declaration order matters: verifyChecksum and GetSize walk these values through
    /// Enum.GetValues, so checks and error lines follow this order.
    /// </summary>
    enum ExtFlashZone
    {
        Recipes,
        Settings,
        LvFirmware,
        HvFirmware,
        Fonts,
        Images,
    }

    class ExternalDataFile : DataFile
    {
        private const uint cAddrOffset = 0x10000000;

        private const uint cRecipesStartAddr = cAddrOffset;
        /// <summary>
        /// Recipes and settings share one header layout: checksum at +0, signature at +4, size at
        /// +8, then a 32-byte version at +12. The checksum covers the 40 bytes from +4 onward plus
        /// size more bytes.
        /// </summary>
        private const uint cRecipesChecksumAddr = cRecipesStartAddr;
        private const uint cRecipesSignatureAddr = cRecipesStartAddr + 4;
        private const uint cRecipesSizeAddr = cRecipesStartAddr + 8;
        private const uint cRecipesVersionAddr = cRecipesStartAddr + 12;

        private const uint cSettingsStartAddr = 0x10002000;
        private const uint cSettingsChecksumAddr = cSettingsStartAddr;
        private const uint cSettingsSignatureAddr = cSettingsStartAddr + 4;
        private const uint cSettingsSizeAddr = cSettingsStartAddr + 8;
        private const uint cSettingsVersionAddr = cSettingsStartAddr + 12;

        private const uint cLvFirmwareStartAddr = 0x10003000;
        /// <summary>
        /// Firmware checksums sit at a fixed word after the image rather than in a header; the
        /// summed span is 0x100107FC - 0x10003000 = 0xD7FC bytes. The 6-byte version lies at
        /// +0x102.
        /// </summary>
        private const uint cLvFirmwareChecksumAddr = 0x100107FC;
        private const uint cLvFirmwareVersionAddr = cLvFirmwareStartAddr + 0x102;

        private const uint cHvFirmwareStartAddr = 0x10011000;
        private const uint cHvFirmwareChecksumAddr = 0x1001E7FC;
        private const uint cHvFirmwareVersionAddr = cHvFirmwareStartAddr + 0x102;


        /// <summary>
        /// Fonts and images have only checksum, signature and size words, so their checksummed span
        /// is size + 8 bytes from +4.
        /// </summary>
        private const uint cFontsStartAddr = 0x1001F000;
        private const uint cFontsChecksumAddr = cFontsStartAddr;
        private const uint cFontsSignatureAddr = cFontsStartAddr + 4;
        private const uint cFontsSizeAddr = cFontsStartAddr + 8;

        private const uint cImagesStartAddr = 0x1015D000;
        private const uint cImagesChecksumAddr = cImagesStartAddr;
        private const uint cImagesSignatureAddr = cImagesStartAddr + 4;
        private const uint cImagesSizeAddr = cImagesStartAddr + 8;

        public ExternalDataFile(Consolelog output)
            : base(output)
        {
        }

        /// <summary>
        /// A failing zone is logged and the loop goes on, so every bad zone is reported in one run.
        /// Absent zones are skipped, so an image with no zones at all still returns Success.
        /// </summary>
        public ExitCode verifyChecksum()
        {
            bool success = true;
            foreach (ExtFlashZone zone in Enum.GetValues(typeof(ExtFlashZone)))
            {
                if (this.IsZonePresent(zone))
                {
                    bool zoneChecksumOK = this.VerifyZoneChecksum(zone);
                    if (!zoneChecksumOK)
                    {
                        this.output.Line("ERROR: " + zone.ToString() + " checksum is incorrect!");
                    }
                    success &= zoneChecksumOK;
                }
            }
            if (!success)
            {
                return ExitCode.SRecordFileError;
            }
            return ExitCode.Success;
        }

        /// <summary>
        /// Presence only means that 256 bytes at the zone start can be read from the file data;
        /// those bytes are discarded. Values outside the enum report absent.
        /// </summary>
        public bool IsZonePresent(ExtFlashZone zone)
        {
            bool success = true;

            uint address = 0;
            switch (zone)
            {
                case ExtFlashZone.Recipes:
                    {
                        address = cRecipesStartAddr;
                        break;
                    }
                case ExtFlashZone.Settings:
                    {
                        address = cSettingsStartAddr;
                        break;
                    }
                case ExtFlashZone.LvFirmware:
                    {
                        address = cLvFirmwareStartAddr;
                        break;
                    }
                case ExtFlashZone.HvFirmware:
                    {
                        address = cHvFirmwareStartAddr;
                        break;
                    }
                case ExtFlashZone.Fonts:
                    {
                        address = cFontsStartAddr;
                        break;
                    }
                case ExtFlashZone.Images:
                    {
                        address = cImagesStartAddr;
                        break;
                    }
                default:
                    {
                        success = false;
                        break;
                    }
            }
            if (success)
            {
                byte[] data;
                success = this.fileData.GetDatabytesAt(address, 256, out data);
            }

            return success;
        }

        /// <summary>
        /// Appends to the caller's list without clearing it. A record belongs to the zone by its
        /// start address only. The early break assumes records come in ascending address order;
        /// otherwise later matching records are missed.
        /// </summary>
        public void GetRecordIdsForZone(ExtFlashZone zone, ref List<int> records)
        {
            uint startAddr;
            uint endAddr;
            this.ZoneToAddressRange(zone, out startAddr, out endAddr);
            for (int i = 0; i < this.GetNumberOfRecords(); i++)
            {
                byte[] data;
                uint addr;
                this.GetRecord(i, out addr, out data);
                if (addr > endAddr)
                {
                    break;
                }
                if (addr >= startAddr && addr <= endAddr)
                {
                    records.Add(i);
                }
            }
        }

        /// <summary>
        /// Zones that are absent add 0, so this is the byte count of records in present zones only.
        /// </summary>
        public uint GetSize()
        {
            uint size = 0;

            foreach (ExtFlashZone zone in Enum.GetValues(typeof(ExtFlashZone)))
            {
                size += this.GetSizeForZone(zone);
            }

            return size;
        }

        public uint GetSizeForZone(ExtFlashZone zone)
        {
            uint size = 0;
            if (this.IsZonePresent(zone))
            {
                List<int> records = new List<int>();
                this.GetRecordIdsForZone(zone, ref records);
                foreach (int record in records)
                {
                    byte[] data;
                    uint addr;

                    this.GetRecord(record, out addr, out data);

                    // The whole record length counts, even if the record runs past the zone's end
                    // address.
                    size += (uint)data.Length;
                }
            }

            return size;
        }

        /// <summary>
        /// Returns the stored checksum word, little-endian: bytes 78 56 34 12 give 0x12345678.
        /// Header zones keep it at their start, firmware zones at their fixed checksum address.
        /// UInt32.MaxValue is returned for a value outside the enum.
        /// </summary>
        public uint GetChecksum(ExtFlashZone zone)
        {
            bool success = true;

            uint address = 0;
            switch (zone)
            {
                case ExtFlashZone.Recipes:
                    {
                        address = cRecipesStartAddr;
                        break;
                    }
                case ExtFlashZone.Settings:
                    {
                        address = cSettingsStartAddr;
                        break;
                    }
                case ExtFlashZone.LvFirmware:
                    {
                        address = cLvFirmwareChecksumAddr;
                        break;
                    }
                case ExtFlashZone.HvFirmware:
                    {
                        address = cHvFirmwareChecksumAddr;
                        break;
                    }
                case ExtFlashZone.Fonts:
                    {
                        address = cFontsStartAddr;
                        break;
                    }
                case ExtFlashZone.Images:
                    {
                        address = cImagesStartAddr;
                        break;
                    }
                default:
                    {
                        success = false;
                        break;
                    }
            }
            if (success)
            {
                byte[] data;
                this.fileData.GetDatabytesAt(address, 4, out data);
                return (uint)((data[3] << 24) | (data[2] << 16) | (data[1] << 8) | (data[0] << 0));
            }
            return UInt32.MaxValue;
        }

        /// <summary>
        /// Missing recipe or settings zones yield 32 bytes of 0xFF, and missing firmware zones
        /// yield 0xFFFF, so callers always get filled outputs.
        /// </summary>
        public void GetVersions(out byte[] RecipesVersion, out byte[] SettingsVersion, out UInt16 LvFirmwareVersion, out UInt16 HvFirmwareVersion)
        {
            if (this.IsZonePresent(ExtFlashZone.Recipes))
            {
                this.fileData.GetDatabytesAt(cRecipesVersionAddr, 32, out RecipesVersion);
            }
            else
            {
                RecipesVersion = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    RecipesVersion[i] = 0xFF;
                }
            }

            if (this.IsZonePresent(ExtFlashZone.Settings))
            {
                this.fileData.GetDatabytesAt(cSettingsVersionAddr, 32, out SettingsVersion);
            }
            else
            {
                SettingsVersion = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    SettingsVersion[i] = 0xFF;
                }
            }

            if (this.IsZonePresent(ExtFlashZone.LvFirmware))
            {
                byte[] LvFirmwareData;
                this.fileData.GetDatabytesAt(cLvFirmwareVersionAddr, 6, out LvFirmwareData);
                // Each version part is a 16-bit big-endian pair: bytes 00 02 give 2.
                UInt16 major = (UInt16)((LvFirmwareData[1] << 0) | (LvFirmwareData[0] << 8));
                UInt16 minor = (UInt16)((LvFirmwareData[3] << 0) | (LvFirmwareData[2] << 8));
                UInt16 bugfix = (UInt16)((LvFirmwareData[5] << 0) | (LvFirmwareData[4] << 8));
                // Packs the parts decimally: 1.2.3 becomes 10000 + 200 + 3 = 10203. Only the low
                // 16 bits of the sum are kept, so sums above 65535 wrap.
                LvFirmwareVersion = (UInt16)(major * 10000 + minor * 100 + bugfix);
            }
            else
            {
                LvFirmwareVersion = 0xFFFF;
            }

            if (this.IsZonePresent(ExtFlashZone.HvFirmware))
            {
                byte[] HvFirmwareData;
                this.fileData.GetDatabytesAt(cHvFirmwareVersionAddr, 6, out HvFirmwareData);
                UInt16 major = (UInt16)((HvFirmwareData[1] << 0) | (HvFirmwareData[0] << 8));
                UInt16 minor = (UInt16)((HvFirmwareData[3] << 0) | (HvFirmwareData[2] << 8));
                UInt16 bugfix = (UInt16)((HvFirmwareData[5] << 0) | (HvFirmwareData[4] << 8));
                HvFirmwareVersion = (UInt16)(major * 10000 + minor * 100 + bugfix);
            }
            else
            {
                HvFirmwareVersion = 0xFFFF;
            }
        }
        /// <summary>
        /// Signatures[0..3] are matched against recipes, settings, fonts and images in that order;
        /// firmware zones carry no signature. Absent zones are not checked and do not fail the
        /// result, and an entry is read only when its zone is present.
        /// </summary>
        public bool VerifySignatures(UInt32[] Signatures)
        {
            bool success = true;
            byte[] data;
            bool getDataSuccess = false;
            UInt32 value = 0;
            if (this.IsZonePresent(ExtFlashZone.Recipes))
            {
                getDataSuccess = this.fileData.GetDatabytesAt(cRecipesSignatureAddr, 4, out data);
                // Little-endian word, with 0 when the read fails. The && keeps a failed read from
                // passing even if the expected signature were 0.
                value = (UInt32)(getDataSuccess ? ((data[0] << 0) | (data[1] << 8) | (data[2] << 16) | (data[3] << 24)) : 0);
                success &= getDataSuccess && (value == Signatures[0]);
            }
            if (this.IsZonePresent(ExtFlashZone.Settings))
            {
                getDataSuccess = this.fileData.GetDatabytesAt(cSettingsSignatureAddr, 4, out data);
                value = (UInt32)(getDataSuccess ? ((data[0] << 0) | (data[1] << 8) | (data[2] << 16) | (data[3] << 24)) : 0);
                success &= getDataSuccess && (value == Signatures[1]);
            }
            if (this.IsZonePresent(ExtFlashZone.Fonts))
            {
                getDataSuccess = this.fileData.GetDatabytesAt(cFontsSignatureAddr, 4, out data);
                value = (UInt32)(getDataSuccess ? ((data[0] << 0) | (data[1] << 8) | (data[2] << 16) | (data[3] << 24)) : 0);
                success &= getDataSuccess && (value == Signatures[2]);
            }
            if (this.IsZonePresent(ExtFlashZone.Images))
            {
                getDataSuccess = this.fileData.GetDatabytesAt(cImagesSignatureAddr, 4, out data);
                value = (UInt32)(getDataSuccess ? ((data[0] << 0) | (data[1] << 8) | (data[2] << 16) | (data[3] << 24)) : 0);
                success &= getDataSuccess && (value == Signatures[3]);
            }
            return success;
        }
        /// <summary>
        /// Gets the stored word and the summed span for the zone, then compares. Header zones start
        /// summing right after the checksum word. Firmware zones sum from their start up to the
        /// checksum word.
        /// </summary>
        private bool VerifyZoneChecksum(ExtFlashZone zone)
        {
            bool success = true;
            byte[] data;

            UInt32 RefChecksum = 0;
            UInt32 CalculatedChecksum = 0;
            uint checksumAddress = 0;
            uint startAddress = 0;
            uint length = 0;
            UInt32 expectedMagic = 0;

            switch (zone)
            {
                case ExtFlashZone.Recipes:
                    {   checksumAddress = cRecipesStartAddr;
                        startAddress = checksumAddress + 4;
                        success = this.fileData.GetDatabytesAt(cRecipesSizeAddr, 4, out data);
                        expectedMagic = 0xAA55AA55;
                        if (success)
                        {
                            // The size field counts payload bytes only; the 40 added bytes are the
                            // signature, size and 32-byte version that follow the checksum word.
                            length = (uint)(((data[3] << 24) | (data[2] << 16) | (data[1] << 8) | (data[0] << 0)) + 40);
                        }
                        break;
                    }
                case ExtFlashZone.Settings:
                    {
                        checksumAddress = cSettingsStartAddr;
                        startAddress = checksumAddress + 4;
                        success = this.fileData.GetDatabytesAt(cSettingsSizeAddr, 4, out data);
                        expectedMagic = 0xAA55AA55;
                        if (success)
                        {
                            length = (uint)(((data[3] << 24) | (data[2] << 16) | (data[1] << 8) | (data[0] << 0)) + 40);
                        }
                        break;
                    }
                case ExtFlashZone.LvFirmware:
                    {
                        startAddress = cLvFirmwareStartAddr;
                        checksumAddress = cLvFirmwareChecksumAddr;
                        // No size field: the span is fixed by the two constants and expectedMagic
                        // stays 0, so the stored word must equal the plain sum.
                        length = checksumAddress - startAddress;
                        break;
                    }   
                case ExtFlashZone.HvFirmware:
                    {
                        startAddress = cHvFirmwareStartAddr;
                        checksumAddress = cHvFirmwareChecksumAddr;
                        length = checksumAddress - startAddress;
                        break;
                    }
                case ExtFlashZone.Fonts:
                    {
                        checksumAddress = cFontsStartAddr;
                        startAddress = checksumAddress + 4;
                        success = this.fileData.GetDatabytesAt(cFontsSizeAddr, 4, out data);
                        expectedMagic = 0xAA55AA55;
                        if (success)
                        {
                            // Only the signature and size words precede the payload, hence + 8.
                            length = (uint)(((data[3] << 24) | (data[2] << 16) | (data[1] << 8) | (data[0] << 0)) + 8);
                        }
                        break;
                    }
                case ExtFlashZone.Images:
                    {
                        checksumAddress = cImagesStartAddr;
                        startAddress = checksumAddress + 4;
                        success = this.fileData.GetDatabytesAt(cImagesSizeAddr, 4, out data);
                        expectedMagic = 0xAA55AA55;
                        if (success)
                        {
                            length = (uint)(((data[3] << 24) | (data[2] << 16) | (data[1] << 8) | (data[0] << 0)) + 8);
                        }
                        break;
                    }
                default:
                    {
                        success = false;
                        break;
                    }
            }
            if (success)
            {
                success = this.fileData.GetDatabytesAt(checksumAddress, 4, out data);
                if (success)
                {
                    RefChecksum = (uint)((data[3] << 24) | (data[2] << 16) | (data[1] << 8) | (data[0] << 0));
                    // Rounds the span up to whole 32-bit words: size 10 gives 50 bytes, padded to
                    // 52.
                    success = this.CalculateChecksum(startAddress, length + ((length % 4) != 0 ? (4 - (length % 4)) : 0), out CalculatedChecksum);
                }
            }
            if (success)
            {
                // Header zones store the sum plus 0xAA55AA55, with uint arithmetic wrapping modulo
                // 2^32 on both the sum and this addition.
                success = RefChecksum == (CalculatedChecksum + expectedMagic);
            }
            return success;
        }

        /// <summary>
        /// Sums little-endian 32-bit words modulo 2^32 over one block read. bytes must be a
        /// multiple of 4, which VerifyZoneChecksum ensures by padding, or the last step indexes
        /// past the data.
        /// </summary>
        private bool CalculateChecksum(uint start, uint bytes, out uint checksum)
        {
            bool success = true;
            checksum = 0;

            byte[] data;
            success = this.fileData.GetDatabytesAt(start, (int)bytes, out data);
            if (success)
            {
                for (uint i = 0; i < bytes; i += 4)
                {
                    uint value = (uint)((data[i + 3] << 24) | (data[i + 2] << 16) | (data[i + 1] << 8) | (data[i] << 0));
                    checksum += value;
                }
            }
            return success;
        }

        /// <summary>
        /// Ends are inclusive. Recipes, settings and fonts run up to the byte before the next zone,
        /// firmware ranges end on the last byte of their checksum word, and images span 0x2A3000
        /// bytes. Values outside the enum give 0..0.
        /// </summary>
        private void ZoneToAddressRange(ExtFlashZone zone, out UInt32 start, out UInt32 end)
        {
            switch (zone)
            {
                case ExtFlashZone.Recipes:
                    {
                        start = cRecipesStartAddr;
                        end = cSettingsStartAddr - 1;
                        return;
                    }
                case ExtFlashZone.Settings:
                    {
                        start = cSettingsStartAddr;
                        end = cLvFirmwareStartAddr - 1;
                        return;
                    }
                case ExtFlashZone.LvFirmware:
                    {
                        start = cLvFirmwareStartAddr;
                        end = cLvFirmwareChecksumAddr + 3;
                        return;
                    }
                case ExtFlashZone.HvFirmware:
                    {
                        start = cHvFirmwareStartAddr;
                        end = cHvFirmwareChecksumAddr + 3;
                        return;
                    }
                case ExtFlashZone.Fonts:
                    {
                        start = cFontsStartAddr;
                        end = cImagesStartAddr - 1;
                        break;
                    }
                case ExtFlashZone.Images:
                    {
                        start = cImagesStartAddr;
                        end = cImagesStartAddr + 0x2A3000 - 1;
                        return;
                    }
                default:
                    {
                        start = 0;
                        end = 0;
                        return;
                    }
            }
        }
    }
}
