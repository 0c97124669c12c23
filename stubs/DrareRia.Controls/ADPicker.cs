// Stand-in for DrareRia.Controls.ADPicker, the wrapper of the Windows account picker: a plain modal
// dialog where accounts are typed as DOMAIN\name, one a line. The filters and scope are kept but not
// applied.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrareRia.Controls
{
	[Flags]
	public enum adPickerDownlevelFilter
	{
		adPickerDownlevelFilterUsers = 1,
		adPickerDownlevelFilterGroups = 2
	}

	[Flags]
	public enum adPickerUplevelFilter
	{
		adPickerUplevelFilterUsers = 1,
		adPickerUplevelFilterWellKnownPrincipals = 2,
		adPickerUplevelFilterUniversalGroups = 4
	}

	[Flags]
	public enum adPickerOptions
	{
		adPickerOptionsMultiSelect = 1
	}

	public enum adPickerReturnFormat
	{
		adPickerReturnFormatWinNT
	}

	public enum adPickerScopeFormat
	{
		adPickerScopeFormatName
	}

	public enum adPickerScopeType
	{
		adPickerScopeTypeDow
	}

	public class ADPicker
	{
		public adPickerDownlevelFilter DownlevelFilter { get; set; }
		public adPickerUplevelFilter UplevelFilter { get; set; }
		public adPickerOptions Options { get; set; }
		public adPickerReturnFormat ReturnFormat { get; set; }
		public adPickerScopeFormat ScopeFormat { get; set; }
		public adPickerScopeType ScopeType { get; set; }

		/// <summary>The chosen accounts as WinNT://DOMAIN/name paths.</summary>
		public string[] ReturnValues { get; private set; }

		/// <summary>
		/// True when OK was pressed with at least one account; only the first is taken unless Options has
		/// adPickerOptionsMultiSelect.
		/// </summary>
		public bool? ShowDialog(Window owner)
		{
			TextBox accounts = new TextBox { AcceptsReturn = true, Height = 120, Margin = new Thickness(0, 0, 0, 6) };
			Button ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(0, 0, 6, 0) };
			Button cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75 };
			StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			buttons.Children.Add(ok);
			buttons.Children.Add(cancel);
			StackPanel panel = new StackPanel { Margin = new Thickness(6) };
			panel.Children.Add(new Label { Content = "_Accounts (DOMAIN\\name, one a line):", Target = accounts });
			panel.Children.Add(accounts);
			panel.Children.Add(buttons);
			Window dialog = new Window
			{
				Owner = owner, Title = owner.Title, Content = panel, Width = 360, SizeToContent = SizeToContent.Height,
				ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
			};
			ok.Click += (sender, e) =>
			{
				string[] names = accounts.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
				if ((Options & adPickerOptions.adPickerOptionsMultiSelect) == 0) names = names.Take(1).ToArray();
				ReturnValues = names.Select(n => "WinNT://" + n.Replace('\\', '/')).ToArray();
				dialog.DialogResult = ReturnValues.Length > 0;
			};
			accounts.Focus();
			return dialog.ShowDialog();
		}
	}
}
