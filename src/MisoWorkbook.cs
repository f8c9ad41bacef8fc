using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MisoLargeLoadStream
{
    /// <summary>
    /// Reads and writes the MISO workbook: one worksheet, column names in row 1 and one row per
    /// device phasor or frequency measurement below.
    /// </summary>
    public static class MisoWorkbook
    {
        /// <summary>
        /// The current column layout. StationName and SignalName are written for the reader and
        /// never read back.
        /// </summary>
        public static readonly string[] Columns =
        {
            nameof(MisoConfigRow.SourceDevice), nameof(MisoConfigRow.SourcePhasor), nameof(MisoConfigRow.Include), nameof(MisoConfigRow.MisoIDCode),
            nameof(MisoConfigRow.StnControlArea), nameof(MisoConfigRow.StnEmsStation), nameof(MisoConfigRow.StnDeviceID), nameof(MisoConfigRow.StationName),
            nameof(MisoConfigRow.SigLocation), nameof(MisoConfigRow.SigNominalKV), nameof(MisoConfigRow.SigEmsDevice), nameof(MisoConfigRow.SigSequence),
            nameof(MisoConfigRow.SigType), nameof(MisoConfigRow.SignalName), nameof(MisoConfigRow.Status), nameof(MisoConfigRow.Notes)
        };

        /// <summary>
        /// Columns are found by name, ignoring case, so a workbook of an older layout still reads;
        /// <paramref name="hasCurrentColumnLayout"/> is true only for exactly the current columns in order.
        /// A missing file gives no rows.
        /// </summary>
        public static List<MisoConfigRow> Read(string fileName, out bool hasCurrentColumnLayout)
        {
            List<MisoConfigRow> rows = new();
            hasCurrentColumnLayout = false;

            if (!File.Exists(fileName))
                return rows;

            using XLWorkbook workbook = new(fileName);
            IXLWorksheet worksheet = workbook.Worksheet(1);
            int lastColumn = worksheet.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
            string[] header = Enumerable.Range(1, lastColumn).Select(column => GetText(worksheet.Cell(1, column))).ToArray();
            Dictionary<string, int> columns = new(StringComparer.OrdinalIgnoreCase);

            // The first column of a name wins when a name is repeated
            for (int i = header.Length - 1; i >= 0; i--)
                columns[header[i]] = i + 1;

            hasCurrentColumnLayout = header.SequenceEqual(Columns);

            int lastLine = worksheet.LastRowUsed()?.RowNumber() ?? 0;

            for (int line = 2; line <= lastLine; line++)
            {
                IXLCell Cell(string column) => columns.TryGetValue(column, out int index) ? worksheet.Cell(line, index) : null;
                string Text(string column) => Cell(column) is IXLCell cell ? GetText(cell) : string.Empty;

                MisoConfigRow row = new()
                {
                    SourceDevice = Text(nameof(MisoConfigRow.SourceDevice)),
                    SourcePhasor = Text(nameof(MisoConfigRow.SourcePhasor)),
                    MisoIDCode = Text(nameof(MisoConfigRow.MisoIDCode)),
                    StnControlArea = Text(nameof(MisoConfigRow.StnControlArea)),
                    StnEmsStation = Text(nameof(MisoConfigRow.StnEmsStation)),
                    StnDeviceID = Text(nameof(MisoConfigRow.StnDeviceID)),
                    SigLocation = Text(nameof(MisoConfigRow.SigLocation)),
                    SigNominalKV = Text(nameof(MisoConfigRow.SigNominalKV)),
                    SigEmsDevice = Text(nameof(MisoConfigRow.SigEmsDevice)),
                    SigSequence = Text(nameof(MisoConfigRow.SigSequence)),
                    SigType = Text(nameof(MisoConfigRow.SigType)),
                    Status = Text(nameof(MisoConfigRow.Status)),
                    Notes = Text(nameof(MisoConfigRow.Notes)),
                    SigNominalKVFollows = Cell(nameof(MisoConfigRow.SigNominalKV))?.HasFormula ?? false,
                    LineNumber = line
                };

                if (row.SourceDevice.Length == 0 && row.SourcePhasor.Length == 0)
                    continue;

                // Y or N in any case; anything else leaves Include to be defaulted
                string include = Text(nameof(MisoConfigRow.Include)).ToUpperInvariant();
                row.Include = include == "Y";
                row.IncludeDefined = include is "Y" or "N";

                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Writes the rows in the order given, values as text. A SigNominalKV that follows the
        /// device's first row is written as a formula pointing at that row's SigNominalKV cell, as
        /// text, so that a blank there reads back blank rather than 0.
        /// </summary>
        public static void Write(string fileName, IList<MisoConfigRow> rows, string hostName)
        {
            using XLWorkbook workbook = new();
            IXLWorksheet worksheet = workbook.Worksheets.Add("MisoLargeLoads");
            int nominalKVColumn = Array.IndexOf(Columns, nameof(MisoConfigRow.SigNominalKV)) + 1;
            Dictionary<string, int> firstLines = new(StringComparer.OrdinalIgnoreCase);

            workbook.CustomProperties.Add("HostApplication", hostName);

            for (int column = 0; column < Columns.Length; column++)
                worksheet.Cell(1, column + 1).Value = Columns[column];

            for (int i = 0; i < rows.Count; i++)
            {
                MisoConfigRow row = rows[i];
                int line = i + 2;

                string[] values =
                {
                    row.SourceDevice, row.SourcePhasor, row.Include ? "Y" : "N", row.MisoIDCode,
                    row.StnControlArea, row.StnEmsStation, row.StnDeviceID, MisoNaming.FormatStationName(row),
                    row.SigLocation, row.SigNominalKV, row.SigEmsDevice, row.SigSequence,
                    row.SigType, MisoNaming.FormatSignalName(row), row.Status, row.Notes
                };

                for (int column = 0; column < values.Length; column++)
                    worksheet.Cell(line, column + 1).Value = values[column] ?? string.Empty;

                if (!firstLines.TryGetValue(row.SourceDevice ?? string.Empty, out int firstLine))
                    firstLines[row.SourceDevice ?? string.Empty] = line;
                else if (row.SigNominalKVFollows)
                    worksheet.Cell(line, nominalKVColumn).FormulaA1 = worksheet.Cell(firstLine, nominalKVColumn).Address.ToStringRelative() + "&\"\"";
            }

            workbook.SaveAs(fileName);
        }

        // Numbers come back as plain invariant text, e.g., 138 or 1.5
        private static string GetText(IXLCell cell) => cell.Value.ToString(CultureInfo.InvariantCulture).Trim();
    }
}
