/*
 * Folds accented Latin letters by table lookup: ASCII passes through, each character found in
 * Accented becomes the letter at the same position in Plain, combining marks U+0300–U+036F are
 * dropped and anything else is kept, so "São" becomes "Sao" whether the ã is precomposed or a plus
 * a combining tilde.
 */
using System;
using System.Text;

namespace PririVel.Common.Text;

public static class DiacriticFolding
{
    private const string Accented =
        "àáâãäåÀÁÂÃÄÅçÇèéêëÈÉÊËìíîïÌÍÎÏñÑòóôõöÒÓÔÕÖùúûüÙÚÛÜýÿÝ";
    private const string Plain =
        "aaaaaaAAAAAAcCeeeeEEEEiiiiIIIInNoooooOOOOOuuuuUUUUyyY";

    public static string Fold(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);

        foreach (var c in value)
        {
            if (c < 128)
            {
                builder.Append(c);
                continue;
            }

            var index = Accented.IndexOf(c);
            if (index >= 0)
            {
                builder.Append(Plain[index]);
                continue;
            }

            // Skip combining diacritical marks
            if (c >= '\u0300' && c <= '\u036F')
            {
                continue;
            }
            builder.Append(c);
        }

        return builder.ToString();
    }
}
