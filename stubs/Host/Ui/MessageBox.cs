// Stand-in for the host's message box (Brarovo.Front.Common.MessageBox): prints what it shows, answers come from a queue.
using System;
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data;
using Brarovo.Front.Controllers.Extensions;

namespace Brarovo.Front.Common.MessageBox
{
    public enum DialogResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    public enum MessageBoxVariants
    {
        Variant1,
        Variant2,
        Variant3
    }

    /// <summary>
    /// The host's message box. Each call prints its text to standard output. A question takes the
    /// next answer queued by FrontHost or a test (<see cref="EnqueueAnswer"/>); with none queued it
    /// is cancelled: no, the first variant, no permission.
    /// </summary>
    public sealed class MessageBox
    {
        private readonly Queue<object> answers = new Queue<object>();

        /// <summary>Queues an answer: a bool (yes/no, variant 1/2), a MessageBoxVariants, or an IUser (permission).</summary>
        public void EnqueueAnswer(object answer)
        {
            lock (answers)
                answers.Enqueue(answer);
        }

        public void Show(string text, string caption)
        {
            Print("message", caption, text);
        }

        public void ShowOk(string text, string caption, bool isError)
        {
            Print(isError ? "error" : "ok", caption, text);
        }

        public void ShowError(string text)
        {
            Print("error", null, text);
        }

        public void ShowInfo(string text)
        {
            Print("info", null, text);
        }

        public bool ShowYesNo(string text, string caption)
        {
            Print("yes/no", caption, text);
            return NextAnswer(false);
        }

        public bool ShowVariant1Variant2(string text, string caption, string variant1, string variant2)
        {
            Print("choice [1] " + variant1 + " [2] " + variant2, caption, text);
            return NextAnswer(true);
        }

        public MessageBoxVariants ShowVariant1Variant2Variant3(
            string text, string caption, string variant1, string variant2, string variant3)
        {
            Print("choice [1] " + variant1 + " [2] " + variant2 + " [3] " + variant3, caption, text);
            return NextAnswer(MessageBoxVariants.Variant1);
        }

        /// <summary>Asks for a user holding the permission; null when refused.</summary>
        public IUser ShowCheckPermission(Permission permission, bool showMessage = true)
        {
            Print("permission", null, permission.ToString());
            return NextAnswer<IUser>(null);
        }

        private T NextAnswer<T>(T none)
        {
            object answer;
            lock (answers)
            {
                if (answers.Count == 0)
                    return none;
                answer = answers.Dequeue();
            }

            if (answer is MessageBoxVariants && typeof(T) == typeof(bool))
                answer = (MessageBoxVariants)answer == MessageBoxVariants.Variant1;
            Console.WriteLine("[message box] answer: {0}", answer);
            return (T)answer;
        }

        private static void Print(string kind, string caption, string text)
        {
            Console.WriteLine(caption == null
                ? string.Format("[message box: {0}] {1}", kind, text)
                : string.Format("[message box: {0}] {1}: {2}", kind, caption, text));
        }
    }
}
