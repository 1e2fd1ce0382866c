using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;

namespace Zalmevan.Office365.Util
{
    /// <summary>
    /// Host of the Exchange Online runspace (ExchPsClient). Nobody sits at this host: what the
    /// session writes goes to the log, and anything that asks for input fails.
    /// </summary>
    public class ZalmeVanPSHost : PSHost
    {
        private readonly Guid instanceId = Guid.NewGuid();
        private readonly PSHostUserInterface ui;

        public ZalmeVanPSHost(PSHostUserInterface ui)
        {
            this.ui = ui;
        }

        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;
        public override Guid InstanceId => instanceId;
        public override string Name => nameof(ZalmeVanPSHost);
        public override PSHostUserInterface UI => ui;
        public override Version Version => new Version(1, 0);

        public override void EnterNestedPrompt() => throw new NotSupportedException("Nested prompts are not supported by " + Name);
        public override void ExitNestedPrompt() => throw new NotSupportedException("Nested prompts are not supported by " + Name);
        public override void NotifyBeginApplication() { }
        public override void NotifyEndApplication() { }
        public override void SetShouldExit(int exitCode) => Log.Info($"{Name}: session asked to exit with code {exitCode}");
    }

    /// <summary>
    /// Writes the session's output to the log; prompts and reads fail, because no one can answer.
    /// </summary>
    public class ZalmeVanPSHostUI : PSHostUserInterface
    {
        private readonly PSHostRawUserInterface rawUI;

        public ZalmeVanPSHostUI(PSHostRawUserInterface rawUI)
        {
            this.rawUI = rawUI;
        }

        public override PSHostRawUserInterface RawUI => rawUI;

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
            => throw new NotSupportedException($"Input was asked for ({caption}: {message}) on a non-interactive host");

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
            => throw new NotSupportedException($"A choice was asked for ({caption}: {message}) on a non-interactive host");

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
            => throw new NotSupportedException($"Credentials were asked for ({caption}: {message}) on a non-interactive host");

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
            => throw new NotSupportedException($"Credentials were asked for ({caption}: {message}) on a non-interactive host");

        public override string ReadLine() => throw new NotSupportedException("A line was asked for on a non-interactive host");

        public override SecureString ReadLineAsSecureString() => throw new NotSupportedException("A secure line was asked for on a non-interactive host");

        public override void Write(string value) => Log.Info("PS: " + value);
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => Log.Info("PS: " + value);
        public override void WriteLine(string value) => Log.Info("PS: " + value);
        public override void WriteErrorLine(string value) => Log.Error("PS: " + value);
        public override void WriteWarningLine(string message) => Log.Warn("PS: " + message);
        public override void WriteVerboseLine(string message) => Log.Debug("PS: " + message);
        public override void WriteDebugLine(string message) => Log.Debug("PS: " + message);
        public override void WriteProgress(long sourceId, ProgressRecord record) { }
    }

    /// <summary>
    /// A console of fixed size with no keyboard: its settings are kept, screen buffers are not.
    /// </summary>
    public class ZalmeVanPSHostRawUI : PSHostRawUserInterface
    {
        public override ConsoleColor BackgroundColor { get; set; } = ConsoleColor.Black;
        public override ConsoleColor ForegroundColor { get; set; } = ConsoleColor.White;
        public override Size BufferSize { get; set; } = new Size(120, 3000);
        public override Coordinates CursorPosition { get; set; }
        public override int CursorSize { get; set; }
        public override Coordinates WindowPosition { get; set; }
        public override Size WindowSize { get; set; } = new Size(120, 50);
        public override string WindowTitle { get; set; } = nameof(ZalmeVanPSHost);
        public override bool KeyAvailable => false;
        public override Size MaxPhysicalWindowSize => WindowSize;
        public override Size MaxWindowSize => WindowSize;

        public override void FlushInputBuffer() { }
        public override BufferCell[,] GetBufferContents(Rectangle rectangle) => throw new NotSupportedException("The host keeps no screen buffer");
        public override KeyInfo ReadKey(ReadKeyOptions options) => throw new NotSupportedException("A key was asked for on a non-interactive host");
        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill) { }
        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents) { }
        public override void SetBufferContents(Rectangle rectangle, BufferCell fill) { }
    }
}
