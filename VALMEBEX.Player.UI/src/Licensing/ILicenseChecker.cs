/*
 * Declares the license checks: validity and expiry flags, a refresh from a source announced by
 * LicenseUpdated, a key check with an optional activation date, and a countdown of free album
 * downloads.
 */
using System;

namespace VALMEBEX.Player.UI.Licensing
{
    /// <summary>
    /// Interface for checking licenses
    /// </summary>
    public interface ILicenseChecker
    {
        /// <summary>
        /// Occurs when the license is updated.
        /// </summary>
        event EventHandler LicenseUpdated;

        /// <summary>
        /// Gets a value indicating whether license is valid
        /// </summary>
        bool IsLicenseValid { get; }

        bool IsKeyExpired { get; }

        /// <summary>
        /// Read together with DecreaseFreeAlbumsCount, which counts down the same free album
        /// allowance.
        /// </summary>
        bool IsFreeAlbumDownloadExpired { get; }

        /// <summary>
        /// Обновить лицензию из источника
        /// </summary>
        void UpdateLicense();

        /// <summary>
        /// Check the key
        /// </summary>
        /// <param name="key">Selected Key</param>
        /// <param name="activationDate">Дата активации ключа.</param>
        bool CheckKey(string key, DateTime ? activationDate = null);

        void DecreaseFreeAlbumsCount();

        bool IsExpirationKey(string key);
    }
}
