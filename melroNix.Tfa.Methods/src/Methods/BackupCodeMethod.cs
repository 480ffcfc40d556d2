/*
 * Verifies one-time backup codes through an optional IBackupCodeStore. There is nothing to send,
 * so SendCodeAsync always fails. Verification returns Failed when no store was injected or when
 * the user id or code is blank. Otherwise it asks the store to validate and consume the code in
 * one call, and maps a false answer to InvalidCode.
 */
using melroNix.Tfa.Methods.Contracts.Enums;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Methods
{
    public sealed class BackupCodeMethod : ITwoFactorMethod
    {
        private readonly ITfaSettingsProvider _settingsProvider;
        private readonly IBackupCodeStore _backupCodeStore;

        /// <summary>
        /// When the store is left null, construction still succeeds and each verification returns a
        /// Failed result instead of throwing.
        /// </summary>
        public BackupCodeMethod(ITfaSettingsProvider settingsProvider, IBackupCodeStore backupCodeStore = null)
        {
            _settingsProvider = settingsProvider;
            _backupCodeStore = backupCodeStore;
        }

        public TfaMethodType MethodType => TfaMethodType.BackupCode;

        public Task<TfaOperationResult> SendCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(TfaOperationResult.Fail(TfaResultStatus.Failed, "Backup codes do not support send."));
        }

        public async Task<TfaOperationResult> VerifyCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            await _settingsProvider.GetSettingsAsync(cancellationToken).ConfigureAwait(false);

            // The null-store check comes first, so a missing store is reported even when the input
            // is also blank.
            if (_backupCodeStore == null)
            {
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Backup code store is not configured.");
            }

            if (string.IsNullOrWhiteSpace(context.UserId) || string.IsNullOrWhiteSpace(context.Code))
            {
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "User id and backup code are required.");
            }

            var ok = await _backupCodeStore.ValidateAndConsumeAsync(context.UserId, context.Code, cancellationToken).ConfigureAwait(false);
            return ok ? TfaOperationResult.Ok() : TfaOperationResult.Fail(TfaResultStatus.InvalidCode, "Invalid backup code.");
        }
    }
}
