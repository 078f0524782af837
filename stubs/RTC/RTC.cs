// Small working replacement for the RTC runtime console asset: its logger, its command line and its log view.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RTC.Base
{
    public class Log
    {
        public string Type;
    }

    public class LoggerEvent : EventArgs
    {
        public Log Log;
    }

    public class CommandEvent : EventArgs
    {
        public string Command;
    }

    public class CommandReceivedEvent : CommandEvent { }

    // Keeps the last logs that the engine brings.
    public class Logger
    {
        const int MaxLogs = 100;
        readonly Queue<Log> logs = new();
        public event EventHandler<LoggerEvent> LogAdded;
        public event EventHandler<LoggerEvent> LogRemoved;
        public event EventHandler LogsCleared;

        public Logger()
        {
            Application.logMessageReceived += (message, stackTrace, type) => Add(new Log { Type = type.ToString() });
        }

        void Add(Log log)
        {
            logs.Enqueue(log);
            LogAdded?.Invoke(this, new LoggerEvent { Log = log });
            if (logs.Count > MaxLogs) LogRemoved?.Invoke(this, new LoggerEvent { Log = logs.Dequeue() });
        }

        public void Clear()
        {
            logs.Clear();
            LogsCleared?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace RTC.Core
{
    using RTC.Base;

    public class RTConsole
    {
        public static RTConsole Instance { get; } = new();
        public Logger Logger { get; } = new();
        public event EventHandler<CommandReceivedEvent> CommandReceived;
        public event EventHandler<CommandEvent> CommandExecuted;

        // What the console's command line calls; the one command it knows is "clear".
        public void ExecuteCommand(string command)
        {
            CommandReceived?.Invoke(this, new CommandReceivedEvent { Command = command });
            if (command != "clear") return;
            Logger.Clear();
            CommandExecuted?.Invoke(this, new CommandEvent { Command = command });
        }
    }
}

namespace RTC.UI.Themed
{
    // The console's log view.
    public class ThemedLogsContainer : MonoBehaviour
    {
        public void Clear() => RTC.Core.RTConsole.Instance.Logger.Clear();
    }
}
