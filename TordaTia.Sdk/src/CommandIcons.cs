/*
 * Fixed string keys for command and tool window icons, each handed to an icon factory such as the
 * Func<string, Control> that ToolWindowToolbar takes. The toolbar adds the control the factory
 * returns. When the factory returns null, AddAction shows only its label, and AddRight or
 * AddToggle show the tip as text, so such a key still shows as words.
 */
namespace TordaTia.Sdk;

/// <summary>
/// No two constants share a value, so each key stands for one icon only; a repeated value would
/// make two commands look the same.
/// </summary>
public static class CommandIcons
{
    /// <summary>
    /// Each value is its constant's name in lower case with a hyphen between words: NewFile gives
    /// new-file and RunWithoutDebugging gives run-without-debugging. A new key spelled the same way
    /// stays in step with the rest.
    /// </summary>
    public const string NewFile = "new-file";
    public const string NewFolder = "new-folder";
    public const string NewProject = "new-project";
    public const string NewSolution = "new-solution";
    public const string Disconnect = "disconnect";
    public const string SolutionView = "solution-view";
    public const string Chat = "chat";
    public const string Add = "add";
    public const string Remove = "remove";
    public const string Device = "device";
    /// <summary>
    /// OpenFile, Folder and OpenFolder are distinct keys from NewFile and NewFolder, so opening and
    /// creating never share a value.
    /// </summary>
    public const string OpenFile = "open-file";
    public const string Folder = "folder";
    public const string OpenFolder = "open-folder";
    public const string Save = "save";
    public const string SaveAll = "save-all";
    public const string SaveAs = "save-as";
    public const string Exit = "exit";
    public const string Undo = "undo";
    public const string Redo = "redo";
    public const string Cut = "cut";
    public const string Copy = "copy";
    public const string Paste = "paste";
    public const string SelectAll = "select-all";
    public const string Delete = "delete";
    public const string Rename = "rename";
    public const string Find = "find";
    public const string Replace = "replace";
    public const string GoToLine = "go-to-line";
    public const string GoToDefinition = "go-to-definition";
    /// <summary>
    /// ZoomIn and ZoomOut, like StepOver, StepInto and StepOut further down, are sets of keys that
    /// differ only in their last word.
    /// </summary>
    public const string ZoomIn = "zoom-in";
    public const string ZoomOut = "zoom-out";
    public const string Home = "home";
    public const string Theme = "theme";
    public const string Format = "format";
    public const string Comment = "comment";
    public const string Lightbulb = "lightbulb";
    public const string Run = "run";
    public const string RunWithoutDebugging = "run-without-debugging";
    public const string Pause = "pause";
    public const string Stop = "stop";
    public const string StepOver = "step-over";
    public const string StepInto = "step-into";
    public const string StepOut = "step-out";
    /// <summary>
    /// Breakpoint and BreakpointDisabled are separate keys, so an enabled and a disabled breakpoint
    /// can each have its own icon.
    /// </summary>
    public const string Breakpoint = "breakpoint";
    public const string BreakpointDisabled = "breakpoint-disabled";
    public const string DeleteBreakpoints = "delete-breakpoints";
    public const string Build = "build";
    public const string Clean = "clean";
    public const string Test = "test";
    public const string RunAll = "run-all";
    public const string RunFailed = "run-failed";
    public const string Commit = "commit";
    public const string Branch = "branch";
    public const string History = "history";
    public const string Diff = "diff";
    public const string Fetch = "fetch";
    public const string Pull = "pull";
    public const string Push = "push";
    public const string Sync = "sync";
    public const string Refresh = "refresh";
    public const string Settings = "settings";
    public const string Plugin = "plugin";
    public const string Terminal = "terminal";
    public const string Output = "output";
    public const string ErrorList = "error-list";
    public const string Solution = "solution";
    public const string Properties = "properties";
    public const string TaskList = "task-list";
    public const string CallStack = "call-stack";
    public const string Outline = "outline";
    public const string Layout = "layout";
    public const string CommandPalette = "command-palette";
    public const string Preview = "preview";
    public const string Code = "code";
    public const string Designer = "designer";
    public const string Log = "log";
    public const string Database = "database";
    public const string Table = "table";
    public const string View = "view";
    public const string Procedure = "procedure";
    public const string Function = "function";
    public const string Schema = "schema";
    public const string Script = "script";
    public const string Server = "server";
    public const string Column = "column";
    public const string Key = "key";
    public const string Info = "info";
    /// <summary>
    /// Error and Warning share names with BuildProblemSeverity members, but that enum's Message has
    /// no matching key here; the key beside them is Info.
    /// </summary>
    public const string Error = "error";
    public const string Warning = "warning";
    public const string Previous = "previous";
    public const string Next = "next";
    public const string Close = "close";
    public const string CloseAll = "close-all";
    public const string Check = "check";
    /// <summary>
    /// Passed, Failed, Skipped, NotRun and Running match the TestOutcome member names one for one,
    /// each spelled in the hyphenated key form.
    /// </summary>
    public const string Passed = "passed";
    public const string Failed = "failed";
    public const string Skipped = "skipped";
    public const string NotRun = "not-run";
    public const string Running = "running";
    public const string CurrentFrame = "current-frame";
    public const string Locals = "locals";
    public const string Watch = "watch";
    public const string Immediate = "immediate";
    public const string Float = "float";
    public const string Pin = "pin";
    /// <summary>
    /// AutoHide matches the ToolWindowDefault member of the same name.
    /// </summary>
    public const string AutoHide = "auto-hide";
    public const string Document = "document";
    public const string SplitHorizontal = "split-horizontal";
    public const string SplitVertical = "split-vertical";
    public const string Markdown = "markdown";
    public const string Lock = "lock";
    public const string Unlock = "unlock";
}
