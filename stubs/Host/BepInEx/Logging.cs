// Stand-in for BepInEx's log source and its interpolated-string log handlers: each line is printed
// to standard output with its level and source name, as the loader's console shows it.
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// BepInEx hands each line to its registered log listeners through LogEvent; this stub
        /// skips the listeners and prints straight to standard output.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");

        public void LogInfo(object data) => Write("Info", data);
        public void LogInfo(BepInExInfoLogInterpolatedStringHandler handler) => Write("Info", handler);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogWarning(BepInExWarningLogInterpolatedStringHandler handler) => Write("Warning", handler);
        /// <summary>
        /// BepInEx also offers LogError(object) and the Fatal, Message and Debug levels, which this
        /// stub lacks.
        /// </summary>
        public void LogError(BepInExErrorLogInterpolatedStringHandler handler) => Write("Error", handler);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // Builds the text of an interpolated log line; the level's handler types below only name it.
    public abstract class BepInExLogInterpolatedStringHandler
    {
        readonly StringBuilder text;

        protected BepInExLogInterpolatedStringHandler(int literalLength) => text = new StringBuilder(literalLength);

        public void AppendLiteral(string literal) => text.Append(literal);

        public void AppendFormatted<T>(T value, int alignment = 0, string format = null) =>
            text.AppendFormat($"{{0,{alignment}:{format}}}", value);

        public override string ToString() => text.ToString();
    }

    [InterpolatedStringHandler]
    public class BepInExInfoLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength) { }
    }

    [InterpolatedStringHandler]
    public class BepInExWarningLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExWarningLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength) { }
    }

    [InterpolatedStringHandler]
    public class BepInExErrorLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExErrorLogInterpolatedStringHandler(int literalLength, int formattedCount) : base(literalLength) { }
    }
}
