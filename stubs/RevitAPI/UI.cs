// Stand-in of the Revit API's user interface: the host's dialogs become a console. They print
// their choices and read the answers from standard input, one line each; end of input cancels.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Revit's Result also has Failed = -1, which this stub leaves out.
    /// </summary>
    public enum Result { Cancelled = 1, Succeeded = 0 }
    public enum TaskDialogResult { Cancel = 2, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002 }
    public enum ItemSelectionDialogResult { Confirmed, Canceled }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class TaskDialog
    {
        readonly string title;
        readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();
        bool extraCheckBoxChecked, verificationChecked;

        public TaskDialog(string title) { this.title = title; }
        public string MainInstruction { get; set; }
        public string ExtraCheckBoxText { get; set; }
        public string VerificationText { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine(title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent)
        {
            links.Add(new KeyValuePair<TaskDialogCommandLinkId, string>(id, mainContent));
        }

        /// <summary>Reads the number of a command link, then y or n for each check box that has a text.</summary>
        public TaskDialogResult Show()
        {
            Console.WriteLine(title + ": " + MainInstruction);
            for (int i = 0; i < links.Count; i++)
            {
                Console.WriteLine("  " + (i + 1) + ") " + links[i].Value);
            }
            int choice;
            if (!int.TryParse(Console.ReadLine(), out choice) || choice < 1 || choice > links.Count)
            {
                return TaskDialogResult.Cancel;
            }
            extraCheckBoxChecked = Ask(ExtraCheckBoxText);
            verificationChecked = Ask(VerificationText);
            return (TaskDialogResult)links[choice - 1].Key;
        }

        static bool Ask(string text)
        {
            if (text == null)
            {
                return false;
            }
            Console.WriteLine(text + " [y/n]");
            return Console.ReadLine() == "y";
        }

        public bool WasExtraCheckBoxChecked() => extraCheckBoxChecked;
        public bool WasVerificationChecked() => verificationChecked;
    }

    public class FileSaveDialog
    {
        readonly string filter;
        string path;

        public FileSaveDialog(string filter) { this.filter = filter; }

        /// <summary>Reads the path; an empty line or end of input cancels.</summary>
        public ItemSelectionDialogResult Show()
        {
            Console.WriteLine("Save as (" + filter + "):");
            path = Console.ReadLine();
            return string.IsNullOrEmpty(path) ? ItemSelectionDialogResult.Canceled : ItemSelectionDialogResult.Confirmed;
        }

        public ModelPath GetSelectedModelPath() => new ModelPath(path);
    }
}
