/*
 * Provides an e-mail validity check based on MailAddress parsing, plus a mutable static version
 * string.
 */
using System.Net.Mail;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Helpers;

internal static class braratroExtensions
{
    public static bool IsValidEmail(this string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;
        try
        {
            var addr = new MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }


    public static string VersionDb = "002";
}
