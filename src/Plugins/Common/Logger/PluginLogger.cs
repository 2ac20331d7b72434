/*
 * Writes the messages of one part of the plug-in to the front's log (PluginContext.Log), each
 * headed by the part's name and the calling method; an exception follows its message. While the
 * front has set no log, messages are dropped.
 */
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.Plugins.Common.Logger
{
    /// <summary>
    /// Лог части плагина
    /// </summary>
    public class PluginLogger
    {
        private readonly string name;

        public PluginLogger(string name)
        {
            this.name = name;
        }

        public void Info(string message, [CallerMemberName] string methodName = null)
        {
            PluginContext.Log?.Info(Format(message, null, methodName));
        }

        public void Warn(string message, Exception ex = null, [CallerMemberName] string methodName = null)
        {
            PluginContext.Log?.Warn(Format(message, ex, methodName));
        }

        public void Error(string message, Exception ex = null, [CallerMemberName] string methodName = null)
        {
            PluginContext.Log?.Error(Format(message, ex, methodName));
        }

        private string Format(string message, Exception ex, string methodName)
        {
            return $"[{name}] {methodName}: {message}" + (ex == null ? string.Empty : Environment.NewLine + ex);
        }
    }
}
