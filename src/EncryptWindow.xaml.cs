/*
 * Edits a list of encryption slots passed in by the caller. Choosing a ComboBoxItem whose Tag
 * holds an index loads that slot into the form. Save writes the form back into the same object, so
 * the caller's list sees the change, and then persists the whole list. Permissions are kept as an
 * OR of bit flags. The list is serialized to indented JSON, protected with Windows DPAPI for the
 * current user and written to a file in My Documents. Clear resets only the form.
 */
using UglyToad.PdfPig;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Printing;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PDFNET
{
    /// <summary>
    /// Interaction logic for encryptWindow.xaml
    /// </summary>
    public partial class EncryptWindow : Window
    {
        private List<PdfEncryptionSettings> settingsList;
        /// <summary>
        /// These flags combine by OR; for example print plus copy is 4|16 = 20.
        /// </summary>
        private const int ALLOW_PRINTING = 4;
        private const int ALLOW_MODIFY_CONTENTS = 8;
        private const int ALLOW_COPY = 16;
        private const int ALLOW_MODIFY_ANNOTATIONS = 32;
        /// <summary>
        /// Any other EncryptionType leaves both radio buttons unchecked when a slot is loaded.
        /// </summary>
        private const int ENCRYPTION_AES_128 = 2;
        private const int ENCRYPTION_AES_256 = 3;
        /// <summary>
        /// The file holds DPAPI-protected bytes rather than readable JSON, so only the same Windows
        /// user can unprotect it.
        /// </summary>
        private string EncryptSettingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PDFNET_Encrypt_settings.json");

        public EncryptWindow(List<PdfEncryptionSettings> settings)
        {
            InitializeComponent();
            settingsList = settings;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void SettingsSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // キャンセルされた場合などで SelectedItem が null になった時の処理
            if (SettingsSelector.SelectedItem == null)
            {
                SettingsPanel.IsEnabled = false;
                return;
            }

            // 安全なキャストによるアイテムの取得
            if (SettingsSelector.SelectedItem is System.Windows.Controls.ComboBoxItem selectedItem)
            {
                // The Tag must be an integer string within settingsList's range, or Parse or the
                // indexer throws. A selection that is not a ComboBoxItem leaves the panel as it
                // was.
                int selectedIndex = int.Parse(selectedItem.Tag.ToString());
                var setting = settingsList[selectedIndex];

                // UI要素への値の反映 (ここで普通に代入できます)
                textboxSettingName.Text = setting.Name;
                UserPasswordBox.Password = setting.UserPassword;
                OwnerPasswordBox.Password = setting.OwnerPassword;

                // Permissionsビット演算を使ったUI反映
                PrintCheckBox.IsChecked = (setting.Permissions & ALLOW_PRINTING) != 0;
                CopyCheckBox.IsChecked = (setting.Permissions & ALLOW_COPY) != 0;
                editableCheckBox.IsChecked = (setting.Permissions & ALLOW_MODIFY_CONTENTS) != 0;
                allowanontationCheckBox.IsChecked = (setting.Permissions & ALLOW_MODIFY_ANNOTATIONS) != 0;

                // 暗号化形式などもUIに反映
                Aes128Radio.IsChecked = (setting.EncryptionType == ENCRYPTION_AES_128);
                Aes256Radio.IsChecked = (setting.EncryptionType == ENCRYPTION_AES_256);

                // 項目が問題なく取得できたのでパネルを有効化
                SettingsPanel.IsEnabled = true;
            }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // 現在選択されている設定を変更（上書き：Update）する場合
            if (!(SettingsSelector.SelectedItem is ComboBoxItem selectedItem))
            {
                return;
            }
            // Updates the selected slot in place; no entries are added or removed.
            int selectedIndex = int.Parse(selectedItem.Tag.ToString());
            var targetSetting = settingsList[selectedIndex];
            targetSetting.Name = textboxSettingName.Text;
            targetSetting.UserPassword = UserPasswordBox.Password;
            targetSetting.OwnerPassword = OwnerPasswordBox.Password;
            int permissions = 0;
            if (PrintCheckBox.IsChecked == true) permissions |= ALLOW_PRINTING;
            if (CopyCheckBox.IsChecked == true) permissions |= ALLOW_COPY;
            if (editableCheckBox.IsChecked == true) permissions |= ALLOW_MODIFY_CONTENTS;
            if (allowanontationCheckBox.IsChecked == true) permissions |= ALLOW_MODIFY_ANNOTATIONS;
            targetSetting.Permissions = permissions;
            // Any state other than AES-128 checked, including neither button checked, saves as
            // AES-256 (3).
            targetSetting.EncryptionType = Aes128Radio.IsChecked == true ? ENCRYPTION_AES_128 : ENCRYPTION_AES_256;
            // 一時テキストファイルなしで、NewtonsoftのシリアライズとSystem.Text.Encodingを組み合わせる
            string jsonString = JsonConvert.SerializeObject(settingsList, Newtonsoft.Json.Formatting.Indented);

            // UTF-8のバイト配列に変換して Windows DPAPI で暗号化
            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonString);
            // No extra entropy is passed, so the current user's DPAPI key alone protects the data.
            byte[] encryptedBytes = ProtectedData.Protect(jsonBytes, null, DataProtectionScope.CurrentUser);

            // 暗号化済みのバイナリとして保存
            File.WriteAllBytes(EncryptSettingPath, encryptedBytes);
        }

        /// <summary>
        /// Resets only the controls; settingsList keeps its values until Save is pressed.
        /// </summary>
        private void buttonClear_Click(object sender, RoutedEventArgs e)
        {
            // 各UIコンポーネントのプロパティ（IsCheckedやTextなど）にアクセスして値を適用
            textboxSettingName.Text = "";
            UserPasswordBox.Password = "";
            OwnerPasswordBox.Password = "";
            PrintCheckBox.IsChecked = false;
            CopyCheckBox.IsChecked = false;
            editableCheckBox.IsChecked = false;
            allowanontationCheckBox.IsChecked = false;
            Aes128Radio.IsChecked = true;
        }
    }
}
