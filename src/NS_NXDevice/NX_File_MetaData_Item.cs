/*
 * Holds the metadata of one device file slot and derives from it the data start address, a size in
 * kilobytes and the session time. The date fields are treated as UTC and converted to a time zone
 * on request.
 */
using System;


namespace NS_NXDevice
{
    public class NX_File_MetaData_Item
    {
        public string BlockLabel;
        public UInt32 BlockAddressOf_File;

        public UInt32 DataBlockCount;
        public UInt32 FileUsedCount;
        public byte TimeBase;
        public UInt16 year;
        public byte mon;
        public byte day;
        public byte hour;
        public byte min;
        public byte sec;


        public UInt32 BlockAddressOf_FileData
        {
            get
            {
                // The file's data starts a fixed number of blocks into its slot.
                return this.BlockAddressOf_File + NXDevice_Constants.mxFile_WithinFile_DataStartBlock_Offset;
            }
        }



        public string NXBGet_FileSize_KiloBytes()
        {
            // Counts two blocks per kilobyte, rounded down: 2049 blocks give 1024, shown as 1,024
            // with the current culture's group separator.
            UInt32 fileSize = this.DataBlockCount / 2;
            return string.Format("{0:#,##0}", fileSize);
        }


        public DateTime NXGet_Session_DateTime_UTC()
        {
            // A zero year, month or day stands for an unset date and yields 2000-01-01. Other
            // out-of-range fields make the DateTime constructor throw.
            if ((year == 0) || (mon == 0) || (day == 0))
            {
                return new DateTime(2000, 1, 1);
            }
            else
                return new DateTime(year, mon, day, hour, min, sec);
        }

        public DateTime NXGet_Session_DateTime_At_TimeZone(TimeZoneInfo tzi)
        {
            // The result has Kind Unspecified, which ConvertTimeFromUtc treats as UTC.
            return TimeZoneInfo.ConvertTimeFromUtc(NXGet_Session_DateTime_UTC(), tzi);
        }

        public string NXGet_Session_DateTime_At_TimeZone_ToString(TimeZoneInfo tzi)
        {
            DateTime dt = NXGet_Session_DateTime_At_TimeZone(tzi);
            return $"{dt.Year:00}/{dt.Month:00}/{dt.Day:00} {dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}";
        }

        public override string ToString()
        {
            // Prints the raw fields, so an unset date shows zeros rather than the 2000 fallback,
            // and no time-zone conversion is applied.
            return $"{BlockLabel}  {year:0000}/{mon:00}/{day:00} {hour:00}:{min:00}:{sec:00}  Size: {NXBGet_FileSize_KiloBytes()} kBytes ";
        }
    }



}
