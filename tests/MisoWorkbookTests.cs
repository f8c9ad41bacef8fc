/*
 * Checks that MisoWorkbook.Write and MisoWorkbook.Read round-trip MisoConfigRow lists through an
 * .xlsx file, and that Read copes with user edits and older sheets. The first test writes rows,
 * reads them back, then edits the saved sheet with ClosedXML and reads again to see how the
 * nominal kV value spreads to following rows. The second test builds a sheet by hand with
 * differently cased, reordered and extra columns. Both tests share one temporary file per
 * instance, which Dispose removes.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MisoLargeLoadStream.Tests
{
    public sealed class MisoWorkbookTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named file and
        /// tests cannot collide.
        /// </summary>
        private readonly string m_fileName = Path.Combine(Path.GetTempPath(), $"MisoLargeLoads.{Guid.NewGuid():N}.xlsx");

        [Fact]
        public void WriteThenReadGivesBackRows()
        {
            List<MisoConfigRow> rows = new()
            {
                Row("PMU1", "[FREQ]", true, "345", false),
                Row("PMU1", "BUS V1", true, "345", true),
                Row("PMU1", "BUS VN", false, "69", false),
                Row("PMU2", "BUS V1", true, "138", true)
            };

            MisoWorkbook.Write(m_fileName, rows, "openhistorian");
            List<MisoConfigRow> read = MisoWorkbook.Read(m_fileName, out bool hasCurrentColumnLayout);

            Assert.True(hasCurrentColumnLayout);
            Assert.Equal(rows.Select(Text), read.Select(Text));
            // Read numbers rows by their sheet row, and the header takes row 1, so the four data
            // rows are 2 to 5.
            Assert.Equal(new[] { 2, 3, 4, 5 }, read.Select(row => row.LineNumber));
            Assert.All(read, row => Assert.True(row.IncludeDefined));
            // The device's first row in the sheet holds the value that the following rows point at
            Assert.Equal(new[] { false, true, false, false }, read.Select(row => row.SigNominalKVFollows));

            using (XLWorkbook workbook = new(m_fileName))
            {
                // ClosedXML cells are 1-based while Columns is a 0-based array, hence the +1; row
                // 2 is PMU1's first data row.
                workbook.Worksheet(1).Cell(2, Array.IndexOf(MisoWorkbook.Columns, nameof(MisoConfigRow.SigNominalKV)) + 1).Value = 500;
                workbook.Save();
            }

            Assert.Equal(new[] { "500", "500", "69", "138" }, MisoWorkbook.Read(m_fileName, out _).Select(row => row.SigNominalKV));

            // A first row cleared by the user leaves the following rows blank, not 0
            using (XLWorkbook workbook = new(m_fileName))
            {
                workbook.Worksheet(1).Cell(2, Array.IndexOf(MisoWorkbook.Columns, nameof(MisoConfigRow.SigNominalKV)) + 1).Clear(XLClearOptions.Contents);
                workbook.Save();
            }

            Assert.Equal(new[] { "", "", "69", "138" }, MisoWorkbook.Read(m_fileName, out _).Select(row => row.SigNominalKV));
        }

        [Fact]
        public void OlderLayoutReadsColumnsByName()
        {
            // The file has not been written yet, so this checks that Read returns an empty list
            // for a missing file.
            Assert.Empty(MisoWorkbook.Read(m_fileName, out _));

            using (XLWorkbook workbook = new())
            {
                IXLWorksheet worksheet = workbook.Worksheets.Add("Old");
                // Headers differ in case and order, and "Retired" is not a known column; the blank
                // device/phasor row at sheet row 3 is expected to be skipped.
                object[][] cells =
                {
                    new object[] { "sourcephasor", "SOURCEDEVICE", "Include", "SigNominalKV", "Retired" },
                    new object[] { " BUS V1 ", "PMU1", "y", 138, "x" },
                    new object[] { "", "", "Y", 1, "" },
                    new object[] { "[FREQ]", "PMU1", "", 1.5, "" }
                };

                for (int row = 0; row < cells.Length; row++)
                    for (int column = 0; column < cells[row].Length; column++)
                        worksheet.Cell(row + 1, column + 1).Value = XLCellValue.FromObject(cells[row][column]);

                workbook.SaveAs(m_fileName);
            }

            List<MisoConfigRow> rows = MisoWorkbook.Read(m_fileName, out bool hasCurrentColumnLayout);

            Assert.False(hasCurrentColumnLayout);
            // " BUS V1 " comes back trimmed, an empty Include reads as False, the number 1.5 reads
            // as "1.5", and unlisted columns stay empty.
            Assert.Equal(new[] { "PMU1|BUS V1|True||||138||2", "PMU1|[FREQ]|False||||1.5||4" }, rows.Select(row => $"{Text(row)}|{row.LineNumber}"));
            Assert.Equal(new[] { true, false }, rows.Select(row => row.IncludeDefined));
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, so this also covers a test that
        /// never wrote it.
        /// </summary>
        public void Dispose() => File.Delete(m_fileName);

        private static MisoConfigRow Row(string device, string phasor, bool include, string nominalKV, bool follows) => new()
        {
            SourceDevice = device, SourcePhasor = phasor, Include = include, MisoIDCode = "12", StnControlArea = "MISO", StnEmsStation = device.PadRight(10, '_'),
            StnDeviceID = "07", SigLocation = "B", SigNominalKV = nominalKV, SigEmsDevice = "BUS______", SigSequence = "1", SigType = "V1", Status = "Active", Notes = "typed note", SigNominalKVFollows = follows
        };

        /// <summary>
        /// Leaves out LineNumber, IncludeDefined and SigNominalKVFollows, so tests check those
        /// separately.
        /// </summary>
        private static string Text(MisoConfigRow row) => string.Join("|", row.SourceDevice, row.SourcePhasor, row.Include, row.MisoIDCode, row.StnControlArea, row.StnEmsStation, row.SigNominalKV, row.StnDeviceID + row.SigLocation + row.SigEmsDevice + row.SigSequence + row.SigType + row.Status + row.Notes);
    }
}
