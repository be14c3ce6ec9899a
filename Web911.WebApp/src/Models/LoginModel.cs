/*
 * Defines the form models for login, password change and server registration status, with
 * data-annotation rules that MVC checks during model binding.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.Mvc;
using System.ComponentModel.DataAnnotations;

namespace Web911.WebApp.Models
{
	public class LoginModel
	{
		[Required]
		[Display(Name = "User name")]
		[StringLength(50)]
		public string UserName { get; set; }

		[Required]
		[DataType(DataType.Password)]
		[Display(Name = "Password")]
		public string Password { get; set; }
	}

	public class ChangePasswordModel
	{
		[Required]
		[DataType(DataType.Password)]
		[Display(Name = "Current password")]
		public string OldPassword { get; set; }

		/// <summary>
		/// In the message, {0} is the display name, {1} the maximum of 127 and {2} the minimum of
		/// 6. So it reads "The New password must be between 6 and 127 characters long."
		/// </summary>
		[Required]
		[DataType(DataType.Password)]
		[Display(Name = "New password")]
		[StringLength(127, ErrorMessage = "The {0} must be between {2} and {1} characters long.", MinimumLength = 6)]
		public string NewPassword { get; set; }

		[Required]
		[DataType(DataType.Password)]
		[StringLength(127, ErrorMessage = "The {0} must be between {2} and {1} characters long.", MinimumLength = 6)]
		[Display(Name = "Confirm new password")]
		[System.Web.Mvc.Compare("NewPassword", ErrorMessage = "The new password and confirmation password do not match.")]
		public string ConfirmPassword { get; set; }
	}

	/// <summary>
	/// AsyncServerRegistrationController fills this model when opening the data channel fails, and
	/// shows it together with the server's message.
	/// </summary>
	public class ServerRegistrationModel
	{
		[Required]
		[Display(Name = "Client ID")]
		public string ClientID { get; set; }

		[Required]
		[Display(Name = "Status")]
		public Boolean Connected { get; set; }

		[Required]
		[Display(Name = "Message")]

		public string Message { get; set; } 
	}
}
