/*
 * Keeps one balance record per owner as a small text file, named by the SHA-256 hex of the owner
 * string. Every read checks that the file names the same owner and that it ends with a hash of its
 * other lines. Apply is the compare-and-set path: it loads the record, checks the caller's
 * expected balance and generation, and then writes through Save. Save stages the new record in a
 * temporary file and swaps it in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace EntertainmentPack
{
    public sealed class BankStore
    {
        private readonly string directory;
        public BankStore(string directory) { this.directory = directory; }
        /// <summary>
        /// Gives 64 lowercase hex characters of the SHA-256 of the UTF-8 bytes, used both for file
        /// names and for the trailing check line.
        /// </summary>
        private static string Hash(string value)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        private string PathFor(string owner)
        {
            if (string.IsNullOrEmpty(owner)) throw new InvalidDataException("Missing account identity.");
            return Path.Combine(directory, Hash(owner) + ".account");
        }
        public uint Load(string owner) { return LoadRecord(owner).Balance; }
        public BankSave LoadRecord(string owner)
        {
            var path = PathFor(owner);
            // A missing file reads as a zero balance at generation 0 with no transaction, so a new
            // owner needs no setup.
            if (!File.Exists(path)) return new BankSave(0, "", 0);
            var lines = File.ReadAllLines(path);
            // Three layouts are recognised by tag and line count. Layout 1 is tag, owner, balance,
            // hash. Layout 2 adds the transaction before the hash. Layout 3 adds the generation
            // and then the transaction. Records in layouts 1 and 2 load with generation 0.
            bool v1 = lines.Length == 4 && lines[0] == "AURELIONITE-1", v2 = lines.Length == 5 && lines[0] == "AURELIONITE-2", v3 = lines.Length == 6 && lines[0] == "AURELIONITE-3"; uint value;
            if (!(v1 || v2 || v3) || lines[1] != Convert.ToBase64String(Encoding.UTF8.GetBytes(owner)) || !uint.TryParse(lines[2], NumberStyles.None, CultureInfo.InvariantCulture, out value) || lines[lines.Length - 1] != Hash(string.Join("\n", lines, 0, lines.Length - 1))) throw new InvalidDataException("Bank account data is invalid; original save retained.");
            ulong generation = 0; if (v3 && !ulong.TryParse(lines[3], NumberStyles.None, CultureInfo.InvariantCulture, out generation)) throw new InvalidDataException("Invalid bank revision.");
            return new BankSave(value, v3 ? lines[4] : v2 ? lines[3] : "", generation);
        }
        public bool Apply(string owner, uint expected, uint balance, string transaction, ulong generation)
        {
            Guid id;
            // The transaction must be a 32-digit GUID in "N" form, and MaxValue is refused so
            // generation + 1 cannot wrap.
            if (generation == ulong.MaxValue || !Guid.TryParseExact(transaction, "N", out id)) return false;
            var record = LoadRecord(owner);
            // A repeat of the last applied transaction is answered from the stored record without
            // writing. For example, Apply(owner, 100, 70, t, 4) on balance 100 at generation 4
            // saves 70 at generation 5, and the identical call again returns true because 70 and 5
            // match.
            if (record.Transaction == transaction) return record.Balance == balance && record.Generation == generation + 1;
            if (record.Balance != expected || record.Generation != generation) return false;
            Save(owner, balance, transaction, generation + 1); return true;
        }
        public void Save(string owner, uint balance, string transaction = "", ulong generation = 0)
        {
            var path = PathFor(owner); Directory.CreateDirectory(directory);
            // Always writes layout 3. The check line is the hash of exactly these five lines
            // joined by "\n", which is what LoadRecord recomputes.
            string body = string.Join("\n", new[] { "AURELIONITE-3", Convert.ToBase64String(Encoding.UTF8.GetBytes(owner)), balance.ToString(CultureInfo.InvariantCulture), generation.ToString(CultureInfo.InvariantCulture), transaction });
            string temp = path + ".staging";
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Flush(true) pushes the staged bytes to disk before the staged file takes the
                    // live file's place.
                    var bytes = Encoding.UTF8.GetBytes(body + "\n" + Hash(body) + "\n"); stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
                // File.Replace keeps the previous record as .backup. The finally removes the
                // staging file if any step before the swap failed.
                if (File.Exists(path)) File.Replace(temp, path, path + ".backup"); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
