/*
 * Shows a modal dialog that resets a password using the recovery key. The save action collects the
 * login, key and both passwords into a RecoveryInput and passes it to Auth.ResetPasswordWithKey
 * inside form.Run. The dialog closes only when that run succeeds.
 */
using System;
using QuavaNex.Core;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
	/// <summary>Resetting a password with the recovery key. There is no e-mail to send a link to, so the key is the way in.</summary>
	internal static class ForgotPassword
	{
		public static void Show()
		{
			// Assigned from Dialog.Show at the end, and both save and Cancel read it only when
			// clicked.
			VisualElement scrim = null;
			var form = new Form();
			Action save = () =>
			{
				var input = new RecoveryInput
				{
					LoginId = form.Get("login_id"),
					Key = form.Get("key"),
					NewPassword = form.Get("new_password"),
					ConfirmPassword = form.Get("confirm_password"),
				};
				// On failure the dialog stays open with the entries kept.
				if (!form.Run(() => App.Services.Auth.ResetPasswordWithKey(input))) return;
				Dialog.Close(scrim);
				Toast.Show("Password changed. Log in with the new one.", "ok");
			};
			form.OnSubmit = save;

			var content = Ui.El(null,
				Ui.Text("Owner: enter your email ID and the recovery key you wrote down when the store was registered (or made later in Settings). Staff: ask the owner to set a new password for you in Settings › Staff logins.", "dialog__message"),
				Ui.El("form-grid",
					form.Text("login_id", "Email ID", "", "you@example.com"),
					form.Text("key", "Recovery key", "", "XXXX-XXXX-XXXX-XXXX"),
					form.Text("new_password", "New password", "", null, revealable: true, hint: "At least 8 characters."),
					form.Text("confirm_password", "New password again", "", null, revealable: true)),
				Dialog.Actions(
					Ui.Button("Cancel", () => Dialog.Close(scrim)),
					Ui.Button("Set new password", save, "primary")));
			form.WireEnter(content);
			scrim = Dialog.Show("Forgot password", content, true);
			form.Focus("login_id");
		}
	}
}
