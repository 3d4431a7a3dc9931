using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace OFF;

/// <summary>
/// .NET 8 members the code calls that neither net48 nor the Polyfill package provide.
/// </summary>
internal static class Net48Extensions
{
    /// <summary>
    /// Commits synchronously and returns a completed task. The token is checked once, before the
    /// commit, and a cancelled token throws here rather than giving a cancelled task.
    /// </summary>
    public static Task CommitAsync(this DbTransaction transaction, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        transaction.Commit();
        return Task.CompletedTask;
    }

    public static Task<DbTransaction> BeginTransactionAsync(this DbConnection connection, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(connection.BeginTransaction());
    }

    /// <summary>
    /// Returns the index of the first character outside the inclusive range, or -1 when every
    /// character is inside it or the span is empty.
    /// </summary>
    public static int IndexOfAnyExceptInRange(this ReadOnlySpan<char> span, char lowInclusive, char highInclusive)
    {
        for (var i = 0; i < span.Length; i++)
            if (span[i] < lowInclusive || span[i] > highInclusive) return i;
        return -1;
    }

    /// <summary>
    /// Extension block that adds a static Pbkdf2 to Rfc2898DeriveBytes. It derives the bytes
    /// through a disposable instance built from the same arguments.
    /// </summary>
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return pbkdf2.GetBytes(outputLength);
        }
    }

    /// <summary>
    /// Maps each text box to its cue label without keeping the box alive.
    /// </summary>
    static readonly ConditionalWeakTable<TextBox, Label> Dicas = new();

    /// <summary>Cue text shown in grey inside an empty text box, as TextBox.PlaceholderText on .NET Core.</summary>
    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => Dicas.TryGetValue(textBox, out var dica) ? dica.Text : "";
            set
            {
                // The label and its three handlers are created only on the first set for a box.
                // Later sets just change the text.
                if (!Dicas.TryGetValue(textBox, out var dica))
                {
                    dica = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new(1, 1), Cursor = Cursors.IBeam };
                    dica.Click += (_, _) => textBox.Focus();
                    // The cue shows only while the box is empty.
                    textBox.TextChanged += (_, _) => dica.Visible = textBox.TextLength == 0;
                    textBox.FontChanged += (_, _) => dica.Font = textBox.Font;
                    textBox.Controls.Add(dica);
                    Dicas.Add(textBox, dica);
                }
                dica.Text = value;
                dica.Font = textBox.Font;
                dica.Visible = textBox.TextLength == 0;
            }
        }
    }
}
