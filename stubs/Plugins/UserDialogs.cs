// Stand-in for Acr.UserDialogs: each dialog is written to the console and kept in UserDialogs.Shown; the user's
// answers come from a queue.
//
// Stub-only API (for tests and the example):
//   UserDialogs.Answers.Enqueue(bool)    next Confirm: true = OK, false = Cancel; next Prompt: true = OK with the
//                                        prompt's own text, false = Cancel.
//   UserDialogs.Answers.Enqueue(string)  next Prompt: OK with this text; next Confirm: OK when the text equals the
//                                        OK button's text (any case), otherwise Cancel.
//   UserDialogs.Answers.Clear(), .Count
//   With nothing queued a Confirm or Prompt is cancelled (false / Ok=false). Alerts need no answer: OK is pressed.
//   UserDialogs.Shown                    snapshot of every dialog shown so far (ShownDialog: Kind, Title, Message,
//                                        OkText, CancelText, Answer); UserDialogs.ClearShown() empties it.
//   UserDialogs.IsLoading                true between ShowLoading and HideLoading.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public static class UserDialogs
    {
        static readonly List<ShownDialog> shown = new List<ShownDialog>();

        public static UserDialogsImplementation Instance { get; } = new UserDialogsImplementation();

        // The Android head passes its activity; the console needs nothing from it.
        public static void Init(object activity)
        {
        }

        public static DialogAnswers Answers { get; } = new DialogAnswers();

        public static IReadOnlyList<ShownDialog> Shown
        {
            get { lock (shown) { return shown.ToArray(); } }
        }

        public static void ClearShown()
        {
            lock (shown)
            {
                shown.Clear();
            }
        }

        public static bool IsLoading { get; internal set; }

        internal static void Record(ShownDialog dialog)
        {
            lock (shown)
            {
                shown.Add(dialog);
            }
            var buttons = string.Join(" / ", new[] { dialog.OkText, dialog.CancelText }.Where(b => b != null));
            var line = "[" + dialog.Kind.ToLowerInvariant() + "] " + (string.IsNullOrEmpty(dialog.Title) ? "" : dialog.Title + ": ")
                + dialog.Message;
            if (!string.IsNullOrEmpty(buttons))
            {
                line += " [" + buttons + "]";
            }
            if (dialog.Answer != null)
            {
                line += " -> " + dialog.Answer;
            }
            Console.WriteLine(line);
        }
    }

    public class DialogAnswers
    {
        readonly ConcurrentQueue<object> answers = new ConcurrentQueue<object>();

        public void Enqueue(bool answer)
        {
            answers.Enqueue(answer);
        }

        public void Enqueue(string text)
        {
            answers.Enqueue(text ?? "");
        }

        public void Clear()
        {
            while (answers.TryDequeue(out _))
            {
            }
        }

        public int Count => answers.Count;

        internal object Next()
        {
            return answers.TryDequeue(out var answer) ? answer : null;
        }
    }

    public class ShownDialog
    {
        public string Kind { get; internal set; }
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public string OkText { get; internal set; }
        public string CancelText { get; internal set; }
        public string Answer { get; internal set; }

        public override string ToString() => Kind + ": " + Title + ": " + Message;
    }

    public class UserDialogsImplementation
    {
        public void Alert(string message, string title = null, string okText = null)
        {
            UserDialogs.Record(new ShownDialog { Kind = "Alert", Title = title, Message = message, OkText = okText ?? "OK" });
        }

        // The alert is answered at once (OK pressed), so a cancel token has nothing to cancel.
        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
        {
            Alert(message, title, okText);
            return Task.CompletedTask;
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            return ConfirmAsync(new ConfirmConfig { Message = message, Title = title, OkText = okText, CancelText = cancelText });
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config)
        {
            var okText = config.OkText ?? "OK";
            var cancelText = config.CancelText ?? "Cancel";
            var answer = UserDialogs.Answers.Next();
            bool ok;
            if (answer is bool b)
            {
                ok = b;
            }
            else if (answer is string s)
            {
                ok = string.Equals(s, okText, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                ok = false;
            }
            UserDialogs.Record(new ShownDialog
            {
                Kind = "Confirm",
                Title = config.Title,
                Message = config.Message,
                OkText = okText,
                CancelText = cancelText,
                Answer = (ok ? okText : cancelText) + (answer == null ? " (nothing queued)" : "")
            });
            return Task.FromResult(ok);
        }

        public Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            return PromptAsync(new PromptConfig { Message = message, Title = title, OkText = okText, CancelText = cancelText });
        }

        public Task<PromptResult> PromptAsync(PromptConfig config)
        {
            var okText = config.OkText ?? "OK";
            var cancelText = config.CancelText ?? "Cancel";
            // IsCancellable is never read here. A false answer or an empty queue cancels the
            // prompt even when the config sets it to false, whereas the library then shows no
            // Cancel button.
            var answer = UserDialogs.Answers.Next();
            string text = null;
            if (answer is string s)
            {
                text = s;
            }
            else if (answer is bool b && b)
            {
                text = config.Text ?? "";
            }

            string note = answer == null ? " (nothing queued)" : "";
            // The library calls OnTextChanged each time the user types, and IsValid false disables
            // the OK button. The stub calls it once, with the final answer's text, and turns an
            // invalid text into a cancel that returns the config's starting text.
            if (text != null && config.OnTextChanged != null)
            {
                var args = new PromptTextChangedArgs { Value = text };
                config.OnTextChanged(args);
                if (!args.IsValid)
                {
                    note = " (OK is disabled for \"" + text + "\")";
                    text = null;
                }
            }

            var result = text != null ? new PromptResult(true, text) : new PromptResult(false, config.Text ?? "");
            UserDialogs.Record(new ShownDialog
            {
                Kind = "Prompt",
                Title = config.Title,
                Message = config.Message,
                OkText = okText,
                CancelText = cancelText,
                Answer = (result.Ok ? okText + " \"" + result.Text + "\"" : cancelText) + note
            });
            return Task.FromResult(result);
        }

        public void ShowLoading(string message = null)
        {
            UserDialogs.IsLoading = true;
            UserDialogs.Record(new ShownDialog { Kind = "Loading", Message = message ?? "Loading..." });
        }

        public void HideLoading()
        {
            if (UserDialogs.IsLoading)
            {
                UserDialogs.IsLoading = false;
                Console.WriteLine("[loading] hidden");
            }
        }

        /// <summary>
        /// The stub reads onCancel only to decide whether a Cancel button is listed and never calls
        /// it. The library calls it when the user presses Cancel.
        /// </summary>
        public IProgressDialog Progress(string title, Action onCancel, string cancelText)
        {
            UserDialogs.Record(new ShownDialog { Kind = "Progress", Message = title, CancelText = onCancel == null ? null : cancelText ?? "Cancel" });
            return new ProgressDialog(title);
        }
    }

    /// <summary>
    /// Only PercentComplete here, while the library's progress dialog also has Title, Show and
    /// Hide.
    /// </summary>
    public interface IProgressDialog : IDisposable
    {
        int PercentComplete { get; set; }
    }

    class ProgressDialog : IProgressDialog
    {
        readonly string title;
        bool closed;

        public ProgressDialog(string title)
        {
            this.title = title;
        }

        public int PercentComplete { get; set; }

        public void Dispose()
        {
            if (!closed)
            {
                closed = true;
                Console.WriteLine("[progress] " + title + " closed at " + PercentComplete + "%");
            }
        }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
    }

    /// <summary>
    /// These are two of the library's input types. The stub stores InputType but never reads it,
    /// while the library uses it to pick the keyboard.
    /// </summary>
    public enum InputType
    {
        Default,
        DecimalNumber
    }

    public class PromptTextChangedArgs
    {
        public string Value { get; set; }
        public bool IsValid { get; set; } = true;
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
        public string Text { get; set; }
        public bool IsCancellable { get; set; } = true;
        public InputType InputType { get; set; }
        public Action<PromptTextChangedArgs> OnTextChanged { get; set; }

        public PromptConfig SetMessage(string message)
        {
            Message = message;
            return this;
        }

        public PromptConfig SetText(string text)
        {
            Text = text;
            return this;
        }

        public PromptConfig SetCancelText(string cancelText)
        {
            CancelText = cancelText;
            return this;
        }

        public PromptConfig SetCancellable(bool cancellable)
        {
            IsCancellable = cancellable;
            return this;
        }

        public PromptConfig SetInputMode(InputType inputType)
        {
            InputType = inputType;
            return this;
        }

        public PromptConfig SetOnTextChanged(Action<PromptTextChangedArgs> onTextChanged)
        {
            OnTextChanged = onTextChanged;
            return this;
        }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }
}
