/*
 * Links this computer to the shop's main computer. It reads an address and a connection code,
 * strips any scheme, trailing slash and port from the address, and opens a test link. Settings are
 * saved only if that link's schema version matches. After a successful save, it closes running
 * services, clears navigation history and restarts at the splash route.
 */
using System;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
	/// <summary>Point this computer at the shop's main one. The address and code are shown on it, under Settings › Other computers.</summary>
	[Route("/connect", Public = true)]
	public sealed class ConnectScreen : Screen
	{
		public override void Build(VisualElement view, RouteArgs args)
		{
			var card = AuthLayout.Build(view, false);
			card.Add(Ui.BackLink("Back", "/welcome"));
			card.Add(Ui.Text("Connect to the main computer", "t-title"));
			card.Add(Ui.Text("For a second or third computer in the same shop. On the store's main computer open Settings › Other computers, switch sharing on, and copy the address and code shown there.", "t-subtitle mb"));

			var form = new Form();
			card.Add(form.Text("host", "Main computer's address", "", "e.g. 192.168.1.20"));
			card.Add(form.Text("code", "Connection code", "", "XXXX-XXXX-XXXX"));

			// Declared before the lambda that captures it and assigned just below, so Ui.Busy gets
			// the real button.
			Button submit = null;
			Action connect = () => Ui.Busy(submit, "Connecting…", () =>
			{
				if (!form.Run(() =>
				{
					var address = form.Get("host").Trim();
					var scheme = address.IndexOf("://", StringComparison.Ordinal);
					if (scheme >= 0) address = address.Substring(scheme + 3);
					address = address.TrimEnd('/');
					var port = 47815;
					int found;
					var colon = address.LastIndexOf(':');
					if (colon > 0 && int.TryParse(address.Substring(colon + 1), out found))
					{
						port = found == 47816 ? 47815 : found;
						address = address.Substring(0, colon);
					}
					var code = form.Get("code").Trim();
					// Checked before saving, so a wrong address never sends the computer back here reporting nothing.
					using (var link = RemoteLink.Connect(address, port, code, 5000))
					{
						if (link.SchemaVersion != 13)
							// Two computers can hold the same data but different column sets; that must be a clear refusal, not per-call errors.
							throw new AppException("That computer has a different version of QuavaNex. Install the same version on both.", "host", ErrorKind.Validation);
					}
					// Reached only after the link has opened and passed the version check.
					LocalSettings.SaveMainComputer(new LocalSettings.MainComputer { Host = address, Port = port, Code = code });
				})) return;

				App.CloseServices();
				Nav.ClearHistory();
				Nav.Go("/splash");
			});
			submit = Ui.Button("Connect", connect, "primary").Cls("btn--lg btn--block");
			card.Add(submit);
			form.OnSubmit = connect;
			form.WireEnter(card);
			form.Focus("host");
		}
	}
}
