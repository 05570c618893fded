/*
 * Builds user-facing validation messages in English or Maltese, or returns null when there is
 * nothing to report. Each message starts with a shared header string and adds one line per
 * problem, each prefixed by a newline and a dash. The checks come either from DataAnnotations
 * attributes on the model or from explicit rules on location ids and comment content. The language
 * only selects which resource strings are read.
 */
using System.ComponentModel.DataAnnotations;
using Android.Content;
using static Android.Views.View;

namespace GarbyAndTidy;

public static class ValidationUtil
{
    public static string GetErrorMessage(object obj, bool useMaltese, Context ctx)
    {
        var vc = new ValidationContext(obj);
        var vr = new List<ValidationResult>();
        // Passing true checks every validation attribute on all properties, not only the required
        // ones.
        if (!Validator.TryValidateObject(obj, vc, vr, true))
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(ctx.GetString(useMaltese 
                ? Resource.String.errorsMessage_mt
                : Resource.String.errorsMessage_en));

            var suffix = useMaltese ? "_mt" : "_en";
            foreach (var e in vr)
            {
                sb.Append("\n");
                sb.Append("- ");
                // Each ErrorMessage serves as the base of a resource name. With Maltese off, an
                // error message of "x" looks up the string resource "x_en" at run time.
                sb.Append(ctx.GetString(ctx.Resources.GetIdentifier(e.ErrorMessage + suffix, "string", ctx.PackageName)));
            }

            return sb.ToString();
        }
        return null;
    }

    public static string GetErrorMessage(IEnumerable<object> objs, bool useMaltese, Context ctx)
    {
        var sb = new System.Text.StringBuilder();
        var suffix = useMaltese ? "_mt" : "_en";

        foreach (var obj in objs)
        {
            if (obj is not null)
            {
                var vc = new ValidationContext(obj);
                var vr = new List<ValidationResult>();
                if (!Validator.TryValidateObject(obj, vc, vr, true))
                {
                    // The header is added only before the first failing object's errors; null
                    // objects are skipped.
                    if (sb.Length <= 1)
                    {
                        sb.Append(ctx.GetString(useMaltese
                            ? Resource.String.errorsMessage_mt
                            : Resource.String.errorsMessage_en));
                    }

                    foreach (var e in vr)
                    {
                        sb.Append("\n");
                        sb.Append("- ");
                        sb.Append(ctx.GetString(ctx.Resources.GetIdentifier(e.ErrorMessage + suffix, "string", ctx.PackageName)));
                    }
                }
            }
        }

        // Returns null when no object failed, which includes an empty sequence.
        if (sb.Length > 0)
        {
            return sb.ToString();
        }
        return null;
    }

    public static string GetLocationNotChosenMessage(int localityId, int streetId, bool useMaltese, Context ctx)
    {
        // The value -3 in either id triggers the message. With both ids at -3, the message has two
        // lines after the header and a blank line.
        if (localityId == -3 || streetId == -3)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(ctx.GetString(useMaltese
                ? Resource.String.errorsMessage_mt
                : Resource.String.errorsMessage_en));
            sb.Append("\n");

            if (localityId == -3)
            {
                sb.Append("\n");
                sb.Append("- ");
                sb.Append(ctx.GetString(useMaltese
                    ? Resource.String.errors_mandatoryLocality_mt
                    : Resource.String.errors_mandatoryLocality_en));
            }

            if (streetId == -3)
            {
                sb.Append("\n");
                sb.Append("- ");
                sb.Append(ctx.GetString(useMaltese
                    ? Resource.String.errors_mandatoryStreet_mt
                    : Resource.String.errors_mandatoryStreet_en));
            }

            return sb.ToString();
        }

        return null;
    }

    public static string GetCommentMessage(TicketCommentModel model, bool useMaltese, Context ctx)
    {
        // Only a comment with no image and null or empty text is rejected; whitespace-only text
        // passes.
        if (model.Image is null && string.IsNullOrEmpty(model.Text))
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(ctx.GetString(useMaltese 
                ? Resource.String.errorsMessage_mt
                : Resource.String.errorsMessage_en));
            sb.Append("\n");
            sb.Append("\n");
            sb.Append("- ");
            sb.Append(ctx.GetString(useMaltese
                ? Resource.String.errors_mandatoryComment_mt
                : Resource.String.errors_mandatoryComment_en));

            return sb.ToString();
        }

        return null;
    }
}
