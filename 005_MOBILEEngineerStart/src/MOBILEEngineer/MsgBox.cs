/*
 * Wraps the WinForms message box so every dialog carries the same caption, and turns the user's
 * button choice into a bool or an int that callers can test.
 */
using System.Windows.Forms;

namespace MOBILEEngineer
{

	public class MsgBox
	{
		private static string ApplicationName = "MOBILE Engineer";
		
		public static void Info(string message)
		{
			MessageBox.Show(message, ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		
		public static void Error(string message)
		{
			MessageBox.Show(message, ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// A null or empty message shows nothing, so callers can pass a possibly empty error text
		/// straight through without checking it first.
		/// </summary>
		public static void ErrorIfAny(string message)
		{
			if (string.IsNullOrEmpty(message))
				return;
			
			Error(message);
		}
		
		public static bool Question(string message, MessageBoxDefaultButton defaultButton)
		{
			// Only Yes gives true; every other result counts as a refusal.
			if (MessageBox.Show(message, ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, defaultButton) == DialogResult.Yes)
				return true;

			return false;
		}

		public static bool QuestionOkCancel(string message)
		{
			if (MessageBox.Show(message, ApplicationName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
				return true;

			return false;
		}

		// return 1 => Yes, return 2 => No, return 3 => Cancel
		public static int Question3(string message)
		{
			var messageBoxResult = MessageBox.Show(message, ApplicationName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

			switch (messageBoxResult)
			{
				case DialogResult.Yes:
					return 1;
				case DialogResult.No:
					return 2;
				case DialogResult.Cancel:
					return 3;
				default:
					// Any result outside the three buttons maps to 0, so callers can tell it apart
					// from Yes, No and Cancel.
					return 0;
			}
		}
	}
}
