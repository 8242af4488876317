/*
 * Holds the outcome of one dongle diagnostic run and renders it as a single log line; the result
 * starts as Unknown until a caller sets it.
 */
using System.Linq;
using System.Text;

namespace Elbetix.SiriusCAD.Cloud.Client.Guardant
{
	public class GuardKeyDiagInfo
	{
		public GuardKeyDiagInfo()
		{
			GuardKeyDiagResult = GuardKeyDiagResult.Unknown;
		}

		public GuardKeyDiagResult GuardKeyDiagResult { get; set; }

		public bool? SiriusCAD { get; set; }

		public uint? Id { get; set; }

		public string Login { get; set; }

		public string Password { get; set; }

		public string ErrorMessage { get; set; }

		public override string ToString()
		{
			// The text starts with the result name and appends only the fields that are set, so Id
			// 255 with SiriusCAD false gives "Success, Id=0x000000FF, SiriusCAD=False"; a
			// non-empty Password is written only as ***.
			var sb = new StringBuilder(GuardKeyDiagResult.ToString());

			if (Id.HasValue)
			{
				sb.Append(string.Format(", Id=0x{0:X8}", Id.Value));
			}
			if (SiriusCAD.HasValue)
			{
				sb.Append(string.Format(", SiriusCAD={0}", SiriusCAD.Value));
			}
			if (!string.IsNullOrEmpty(Login))
			{
				sb.Append(string.Format(", Login={0}", Login));
			}
			if (!string.IsNullOrEmpty(Password))
			{
				sb.Append(", Password=***");
			}
			if (!string.IsNullOrEmpty(ErrorMessage))
			{
				sb.Append(string.Format(", DiagErrorMessage={0}", ErrorMessage));
			}

			return sb.ToString();
		}
	}
}
