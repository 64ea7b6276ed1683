/*
 * Reads, writes and removes string values in subkeys of one root key given at construction; each
 * call opens its subkey and disposes it before returning.
 */
using Microsoft.Win32;

namespace calbelor.common
{
    /// <summary>
    /// 指定したルート以下のレジストリ値を読み書きする
    /// </summary>
    public class RegistryEditor
    {
        private readonly RegistryKey root;

        public RegistryEditor(RegistryKey root)
        {
            this.root = root;
        }

        public void SetString(string subKey, string name, string value)
        {
            // CreateSubKey opens the subkey for writing and creates it, along with any missing
            // parents, first.
            using (var key = root.CreateSubKey(subKey))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// キーまたは値が無ければnull
        /// </summary>
        public string GetString(string subKey, string name)
        {
            using (var key = root.OpenSubKey(subKey))
            {
                return key?.GetValue(name) as string;
            }
        }

        public void Remove(string subKey, string name)
        {
            using (var key = root.OpenSubKey(subKey, true))
            {
                // Passing false ignores a missing value instead of throwing; a missing subkey is
                // skipped by the null check.
                key?.DeleteValue(name, false);
            }
        }
    }
}
