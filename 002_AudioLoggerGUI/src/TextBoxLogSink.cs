/*
 * Writes each Serilog event to the main window as one line: the level in brackets, then the
 * rendered message, e.g. "[Information] Langue changée: en".
 */
using System.Windows;
using Serilog.Core;
using Serilog.Events;

namespace AudioLogger.GUI
{
    public class TextBoxLogSink : ILogEventSink
    {
        private readonly MainWindow _window;
        public TextBoxLogSink(MainWindow window)
        {
            _window = window;
        }

        public void Emit(LogEvent logEvent)
        {
            var msg = logEvent.RenderMessage();
            _window.AppendLog($"[{logEvent.Level}] {msg}");
        }
    }
}
