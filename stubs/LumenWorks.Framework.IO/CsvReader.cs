// Stand-in for the LumenWorks fast CSV reader (LumenWorks.Framework.IO.Csv.CsvReader), which no
// package registry serves: only what LocalizeTools calls. Fields are split on commas; a field in
// double quotes may hold commas, line breaks and doubled quotes (""), which stand for one quote.
// Empty lines are skipped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        readonly TextReader reader;
        readonly string[] headers = new string[0];
        string[] pending;
        string[] record;

        /// <summary>With hasHeaders the first record names the fields; FieldCount is the first record's length.</summary>
        public CsvReader(TextReader reader, bool hasHeaders)
        {
            this.reader = reader;
            string[] first = Next();
            if (hasHeaders)
                headers = first ?? headers;
            else
                pending = first;
            FieldCount = first == null ? 0 : first.Length;
        }

        public int FieldCount { get; private set; }

        public string[] GetFieldHeaders()
        {
            return headers;
        }

        public bool ReadNextRecord()
        {
            record = pending ?? Next();
            pending = null;
            return record != null;
        }

        public string this[int field]
        {
            get { return record[field]; }
        }

        string[] Next()
        {
            string[] fields;
            do
            {
                fields = ReadRecord();
            } while (fields != null && fields.Length == 1 && fields[0].Length == 0);
            return fields;
        }

        string[] ReadRecord()
        {
            if (reader.Peek() < 0)
                return null;
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            int c;
            while ((c = reader.Read()) >= 0)
            {
                if (quoted)
                {
                    if (c != '"')
                        field.Append((char)c);
                    else if (reader.Peek() == '"')
                        field.Append((char)reader.Read());
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && reader.Peek() == '\n')
                        reader.Read();
                    break;
                }
                else
                    field.Append((char)c);
            }
            fields.Add(field.ToString());
            return fields.ToArray();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
