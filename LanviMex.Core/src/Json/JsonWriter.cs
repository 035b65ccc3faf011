/*
 * Builds indented JSON text in one StringBuilder through chained calls that return the writer.
 * Every value and container start goes through Prefix, which uses the shared _needComma and _depth
 * to place the comma, line break, indent and optional quoted name. Callers must pair each Begin
 * call with the matching End call and supply names only inside objects. ToString returns the text
 * written so far. For example, BeginObject(), Value("a", 1) and EndObject() give {, then a line
 * holding two spaces and "a": 1, then }.
 */
using System;
using System.Globalization;
using System.Text;

namespace LanviMex.Core.Json
{
    // Minimal, dependency-free JSON writer. Produces indented, diff-friendly JSON.
    internal sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        private int _depth;
        private bool _needComma;

        public JsonWriter BeginObject(string name = null) => Open(name, '{');

        public JsonWriter EndObject() => Close('}');

        public JsonWriter BeginArray(string name = null) => Open(name, '[');

        public JsonWriter EndArray() => Close(']');

        public JsonWriter Value(string name, string value)
        {
            Prefix(name);
            if (value == null) _sb.Append("null");
            else WriteString(value);
            return this;
        }

        public JsonWriter Value(string name, long value)
        {
            Prefix(name);
            _sb.Append(value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public JsonWriter Value(string name, bool value)
        {
            Prefix(name);
            _sb.Append(value ? "true" : "false");
            return this;
        }

        public JsonWriter Item(string value)
        {
            Prefix(null);
            WriteString(value);
            return this;
        }

        public override string ToString() => _sb.ToString();

        private JsonWriter Open(string name, char bracket)
        {
            Prefix(name);
            _sb.Append(bracket);
            _depth++;
            // A new container has no children yet, so its first child must not be preceded by a
            // comma.
            _needComma = false;
            return this;
        }

        private JsonWriter Close(char bracket)
        {
            // Depth drops before the line break so the closing bracket lines up with the line that
            // opened it.
            _depth--;
            // Only a container that received something gets a line break before its bracket, so an
            // empty object is written as {}.
            if (_needComma) NewLine();
            _sb.Append(bracket);
            _needComma = true;
            return this;
        }

        private void Prefix(string name)
        {
            if (_needComma) _sb.Append(',');
            if (_depth > 0) NewLine();
            if (name != null)
            {
                WriteString(name);
                _sb.Append(": ");
            }
            // Set after the prefix so the next sibling at this level is preceded by a comma.
            _needComma = true;
        }

        private void NewLine()
        {
            _sb.Append('\n');
            _sb.Append(' ', _depth * 2);
        }

        private void WriteString(string value)
        {
            _sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) _sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }

        /// <summary>
        /// Converts to UTC first and writes whole seconds with a trailing Z, dropping any fraction
        /// of a second.
        /// </summary>
        public static string Iso(DateTime utc) =>
            utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }
}
