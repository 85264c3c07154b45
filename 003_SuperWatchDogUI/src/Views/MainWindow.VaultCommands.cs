/*
 * Drives the vault actions of the main window. It adds existing vault files, handles a vault file
 * passed to the app, selects, renames, re-letters and removes vaults, copies paths, and sends
 * open, lock, dismount, register and create commands to the service over IPC. Most actions find a
 * vault in CurrentVaults() by id, build a payload with VaultPayloadBuilder, send an IpcRequest,
 * store the reply text in _lastVaultMessage, write an operation log entry, show a dialog and
 * reload status. The methods share the selection (_selectedVaultId), the create state
 * (_isCreatingVault, _vaultCreatePage) and a busy pair (_bVaultCommandRunning,
 * _vaultRunningCommand). Long commands set the busy pair before awaiting the job, and a finally
 * block clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SuperWatchDog.UI.Services;
using SuperWatchDog.UI.Services.Licensing;
using SuperWatchDog.Licensing;
using SuperWatchDog.Shared.Ipc;
using System.Windows.Media.Animation;
using System.IO.Compression;
using Microsoft.Win32;
using System.Windows.Threading;

namespace SuperWatchDog.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Registers an existing vault file with the service and returns whether the add succeeded.
    /// With showCompletion false, the success dialog and the protection setup prompt are skipped.
    /// Failures still show a dialog. File activation uses this because it sends its own open
    /// command straight after.
    /// </summary>
    private async Task<bool> AddExistingVaultAsync(string vaultPath, bool showCompletion = true)
    {
        // The feature gate is asked only once at least one vault is registered. The first vault is
        // never gated, and a refusal returns false before any IPC.
        if (CurrentVaults().Count >= 1 && !_featureGate.EnsureFeature(LicenseFeature.MultiVault, this))
        {
            return false;
        }

        // Null, empty or whitespace paths are rejected. The extension check ignores case, so
        // "C:\Data\Work.DOGVAULT" passes.
        if (string.IsNullOrWhiteSpace(vaultPath) || !vaultPath.EndsWith(".dogvault", StringComparison.OrdinalIgnoreCase))
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Vault.DropInvalid"),
                Text("Vault.AddExisting.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // The mount letter proposed for the new vault comes from NextDefaultMountLetter, not from
        // the user.
        var payload = VaultPayloadBuilder.BuildAddExistingPayload(vaultPath, NextDefaultMountLetter());
        var response = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = IpcCommands.AddExistingVault,
            Payload = payload
        });

        var message = MessageFromResponse(response);
        _lastVaultMessage = message;
        // A license refusal calls EnsurePro and reloads status, then returns before the log entry
        // and the result dialog. The message is still kept in _lastVaultMessage.
        if (!response.Success && IsLicenseGateResponse(response))
        {
            _featureGate.EnsurePro(this);
            await LoadStatusAsync(AppPage.Vault);
            return false;
        }

        if (response.Success)
        {
            // Leaving create mode here means a create page that was open is discarded once an
            // existing vault is added.
            _isCreatingVault = false;
            _vaultCreatePage = null;
            ApplyVaultResponsePayload(response);
            // The selection moves to the newly added vault only when the service returns a
            // non-blank vaultId, and its policy scope is set up at the same time.
            if (response.Payload.TryGetValue("vaultId", out var vaultId) && !string.IsNullOrWhiteSpace(vaultId))
            {
                _selectedVaultId = vaultId;
                EnsureVaultPolicyScope(vaultId);
            }

            if (_currentPage == AppPage.Vault)
            {
                RenderCurrentPage();
            }
        }

        AppendOperationLog(Text("Vault.Title"), message);

        // A failure always gets a warning dialog, even when showCompletion is false.
        if (showCompletion || !response.Success)
        {
            _ = SwdMessageDialog.Show(
                this,
                message,
                Text("Vault.AddExisting.Title"),
                MessageBoxButton.OK,
                response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        // The protection setup prompt appears only for interactive successful adds. Accepting it
        // moves to the page the prompt chose and reports true.
        if (showCompletion && response.Success && PromptVaultProtectionSetupIfNeeded())
        {
            // The prompt has already navigated with NavigateTo. So null is passed instead of
            // AppPage.Vault, and status reloads without going back to the Vault page.
            await LoadStatusAsync(null);
            return true;
        }

        // On every other path, status reloads on the Vault page and the IPC success flag is
        // returned.
        await LoadStatusAsync(AppPage.Vault);
        return response.Success;
    }

    /// <summary>
    /// Handles a vault file passed to the app. If VaultLaunchRequest returns null, nothing happens.
    /// Otherwise the window is shown and status is loaded first, so CurrentVaults() is current when
    /// the path is looked up. A vault that is already registered is selected and opened. An unknown
    /// file is added quietly, then opened if the add succeeded.
    /// </summary>
    internal async Task HandleVaultFileActivationAsync(string? vaultPath)
    {
        // The path is wrapped in a one-element argument array, so it is normalized the same way as
        // a path given on the command line.
        var normalizedPath = VaultLaunchRequest.FromArguments([vaultPath!]);
        if (normalizedPath is null)
        {
            return;
        }

        ShowMainWindowFromTray();
        await LoadStatusAsync(AppPage.Vault);

        // Matching is done by resolved path, not by id. For example, "C:\V\a.dogvault" and
        // "c:\v\.\A.dogvault" count as the same vault.
        var existingVault = CurrentVaults().FirstOrDefault(item => PathsReferToSameVault(item.Path, normalizedPath));
        if (existingVault is not null)
        {
            // Clearing _vaultCreatePage matters here. With no create page, SendVaultCommandAsync
            // takes its password-prompt path for OpenVault.
            _isCreatingVault = false;
            _vaultCreatePage = null;
            _selectedVaultId = existingVault.Id;
            RenderCurrentPage();
            await SendVaultCommandAsync("OpenVault", bRequiresPassword: true);
            return;
        }

        // showCompletion is false so no success dialog appears between the add and the password
        // prompt of the open.
        var added = await AddExistingVaultAsync(normalizedPath, showCompletion: false);
        if (added)
        {
            await SendVaultCommandAsync("OpenVault", bRequiresPassword: true);
        }
    }

    /// <summary>
    /// Compares two paths after GetFullPath, ignoring case. A path that makes GetFullPath throw
    /// ArgumentException, IOException or NotSupportedException counts as a different vault. Any
    /// other exception propagates.
    /// </summary>
    private static bool PathsReferToSameVault(string left, string right)
    {
        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is ArgumentException ||
            exception is IOException ||
            exception is NotSupportedException)
        {
            return false;
        }
    }

    private void VaultListItem_OnClick(object sender, RoutedEventArgs e)
    {
        // The vault id travels in the button's Tag. Clicks from other senders, or with a
        // non-string Tag, are ignored.
        if (sender is Button button && button.Tag is string vaultId)
        {
            _isCreatingVault = false;
            _vaultCreatePage = null;
            _selectedVaultId = vaultId;
            RenderCurrentPage();
        }
    }

    private async void VaultRegisterButton_OnClick(object sender, RoutedEventArgs e)
    {
        // RegisterVault is sent without a password requirement, so the password steps in
        // SendVaultCommandAsync are skipped.
        await SendVaultCommandAsync("RegisterVault", bRequiresPassword: false);
    }

    private async void VaultCreateButton_OnClick(object sender, RoutedEventArgs e)
    {
        // CreateVault needs a password. It takes it only from the create page, because the prompt
        // fallback exists just for OpenVault.
        await SendVaultCommandAsync("CreateVault", bRequiresPassword: true);
    }

    private void VaultCreateLearnMoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        _ = SwdMessageDialog.Show(
            this,
            Text("Vault.CreatePage.LearnMore.Message"),
            Text("Vault.CreatePage.LearnMore"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async void VaultOpenButton_OnClick(object sender, RoutedEventArgs e)
    {
        // When no create page is active, the password for OpenVault is asked for in a dialog
        // inside SendVaultCommandAsync.
        await SendVaultCommandAsync("OpenVault", bRequiresPassword: true);
    }

    private async void VaultLockButton_OnClick(object sender, RoutedEventArgs e)
    {
        // LockVault needs no password, but it is refused while the selected vault's file is
        // reported missing.
        await SendVaultCommandAsync("LockVault", bRequiresPassword: false);
    }

    /// <summary>
    /// Removes a vault profile after the user confirms. The confirm dialog shows the vault path. On
    /// success the local scope is dropped, the selection moves to the service's activeVaultId, and
    /// the folder of the removed vault file is opened.
    /// </summary>
    private async Task RemoveVaultAsync(string vaultId)
    {
        var selected = CurrentVaults().FirstOrDefault(item => item.Id == vaultId);
        if (selected is null)
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Vault.NotRegistered"),
                Text("Vault.Remove.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var result = SwdMessageDialog.Show(
            this,
            Text("Vault.Remove.Confirm") + Environment.NewLine + selected.Path,
            Text("Vault.Remove.Title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any answer other than Yes cancels without contacting the service.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        var payload = VaultPayloadBuilder.BuildRemovePayload(selected);
        var response = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = IpcCommands.RemoveVaultProfile,
            Payload = payload
        });

        var message = MessageFromResponse(response);
        _lastVaultMessage = message;
        // The folder to open defaults to the locally known path. The service's removedVaultPath
        // replaces it only when present and non-blank.
        var openedVaultPath = selected.Path;
        if (response.Success)
        {
            RemoveVaultLocalScope(selected.Id);
            // If the service sends no activeVaultId, the selection is cleared to an empty string.
            _selectedVaultId = response.Payload.TryGetValue("activeVaultId", out var activeVaultId)
                ? activeVaultId
                : string.Empty;
            if (response.Payload.TryGetValue("removedVaultPath", out var removedVaultPath) &&
                !string.IsNullOrWhiteSpace(removedVaultPath))
            {
                openedVaultPath = removedVaultPath;
            }
        }

        AppendOperationLog(Text("Vault.Title"), message);
        _ = SwdMessageDialog.Show(
            this,
            message,
            Text("Vault.Remove.Title"),
            MessageBoxButton.OK,
            response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        if (response.Success)
        {
            // The folder is opened only on success, after the result dialog call.
            VaultShellOpenService.OpenVaultFileDirectory(openedVaultPath);
        }

        await LoadStatusAsync(AppPage.Vault);
    }

    /// <summary>
    /// Prompts for a new name, pre-filled with the current one, and saves it through
    /// SaveVaultNameAsync before reloading status.
    /// </summary>
    private async Task RenameVaultAsync(string vaultId)
    {
        var selected = CurrentVaults().FirstOrDefault(item => item.Id == vaultId);
        if (selected is null)
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Vault.NotRegistered"),
                Text("Vault.Action.Rename"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var vaultName = VaultDialogService.PromptVaultName(
            this,
            Text,
            () => Text("Vault.DefaultName"),
            selected.Name);
        // A blank result, including a cancelled prompt, returns without IPC. So does an unchanged
        // name. The comparison is ordinal, so renaming "Work" to "work" is still sent.
        if (string.IsNullOrWhiteSpace(vaultName) || string.Equals(vaultName, selected.Name, StringComparison.Ordinal))
        {
            return;
        }

        await SaveVaultNameAsync(selected, vaultName);
        await LoadStatusAsync(AppPage.Vault);
    }

    /// <summary>
    /// Lets the user pick a new drive letter for a vault that is not mounted, then saves it and
    /// reloads status.
    /// </summary>
    private async Task ChangeVaultMountLetterAsync(string vaultId)
    {
        var selected = CurrentVaults().FirstOrDefault(item => item.Id == vaultId);
        if (selected is null)
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Vault.NotRegistered"),
                Text("Vault.Action.ChangeMountLetter"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The letter cannot change while the vault is mounted, so the user is told and nothing is
        // prompted.
        if (VaultUiFormatter.IsVaultMounted(selected))
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Vault.MountLetter.ChangeBlockedWhenMounted"),
                Text("Vault.Action.ChangeMountLetter"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // NextDefaultMountLetter is passed as a delegate, so the dialog can ask for a suggested
        // letter itself.
        var mountLetter = VaultDialogService.PromptMountLetter(
            this,
            Text,
            NextDefaultMountLetter,
            selected.MountLetter,
            Text("Vault.MountLetter.ChangePrompt"));
        if (string.IsNullOrWhiteSpace(mountLetter))
        {
            return;
        }

        await SaveVaultMountLetterAsync(selected, mountLetter);
        await LoadStatusAsync(AppPage.Vault);
    }

    /// <summary>
    /// Runs after a command failed because its mount letter was in use. It offers a new letter for
    /// the selected vault and saves it. The failed command is not retried; the caller only reloads
    /// status.
    /// </summary>
    private async Task HandleMountLetterInUseAsync(IpcResponse response)
    {
        var selected = SelectedVault();
        if (selected is null)
        {
            return;
        }

        if (VaultUiFormatter.IsVaultMounted(selected))
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Vault.MountLetter.ChangeBlockedWhenMounted"),
                Text("Vault.Action.ChangeMountLetter"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The letter the service reports in the payload is preferred. For example, a payload with
        // "T" is pre-filled even if the vault stores "S". A missing or blank value falls back to
        // the vault's stored letter.
        var currentLetter = response.Payload.TryGetValue("mountLetter", out var payloadLetter) &&
                            !string.IsNullOrWhiteSpace(payloadLetter)
            ? payloadLetter
            : selected.MountLetter;

        var changed = VaultDialogService.PromptMountLetter(
            this,
            Text,
            NextDefaultMountLetter,
            currentLetter,
            Text("Vault.MountLetter.InUse.ChangePrompt"));
        if (string.IsNullOrWhiteSpace(changed))
        {
            return;
        }

        await SaveVaultMountLetterAsync(selected, changed);
    }

    /// <summary>
    /// Saves a new mount letter by re-sending the vault as RegisterVault. The payload is built from
    /// the existing vault, with "Vault.DefaultName" text as the fallback name. Success keeps this
    /// vault selected. The result is always shown and logged.
    /// </summary>
    private async Task<bool> SaveVaultMountLetterAsync(VaultItem selected, string mountLetter)
    {
        var payload = VaultPayloadBuilder.BuildMountLetterPayload(selected, mountLetter, Text("Vault.DefaultName"));
        var response = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = IpcCommands.RegisterVault,
            Payload = payload
        });

        var message = MessageFromResponse(response);
        _lastVaultMessage = message;
        if (response.Success)
        {
            _selectedVaultId = selected.Id;
        }

        AppendOperationLog(Text("Vault.Title"), message);
        _ = SwdMessageDialog.Show(
            this,
            message,
            Text("Vault.Action.ChangeMountLetter"),
            MessageBoxButton.OK,
            response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        return response.Success;
    }

    /// <summary>
    /// Renames through the same RegisterVault command as the letter change, only with a rename
    /// payload.
    /// </summary>
    private async Task<bool> SaveVaultNameAsync(VaultItem selected, string vaultName)
    {
        var payload = VaultPayloadBuilder.BuildRenamePayload(selected, vaultName);
        var response = await _ipcClient.SendAsync(new IpcRequest
        {
            Command = IpcCommands.RegisterVault,
            Payload = payload
        });

        var message = MessageFromResponse(response);
        _lastVaultMessage = message;
        if (response.Success)
        {
            _selectedVaultId = selected.Id;
        }

        AppendOperationLog(Text("Vault.Title"), message);
        // On success a fixed localized text is shown instead of the service message. On failure
        // the service message is shown.
        _ = SwdMessageDialog.Show(
            this,
            response.Success ? Text("Vault.Rename.Succeeded") : message,
            Text("Vault.Action.Rename"),
            MessageBoxButton.OK,
            response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        return response.Success;
    }

    /// <summary>
    /// Copies a vault's file path and offers to open its folder. "-" marks a vault with no real
    /// path, so, like a blank path or an unknown id, it is skipped without any dialog.
    /// </summary>
    private void CopyVaultPathRequested(object sender, string vaultId)
    {
        var vault = CurrentVaults().FirstOrDefault(item => item.Id == vaultId);
        if (vault is null || string.IsNullOrWhiteSpace(vault.Path) || vault.Path == "-")
        {
            return;
        }

        VaultShellOpenService.CopyPath(vault.Path);
        _lastVaultMessage = Text("Vault.Action.Copied");

        var result = SwdMessageDialog.Show(
            this,
            Text("Vault.Action.Copied.OpenFolder"),
            Text("Vault.Action.Copied"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (result == MessageBoxResult.Yes)
        {
            VaultShellOpenService.OpenVaultFileDirectory(vault.Path);
        }
    }

    private async void VaultDismountButton_OnClick(object sender, RoutedEventArgs e)
    {
        await SendVaultCommandAsync("DismountVault", bRequiresPassword: false);
    }

    /// <summary>
    /// Opens the mounted root of the selected vault by its drive letter. A vault that is not opened
    /// gets a notice instead.
    /// </summary>
    private void VaultEnterButton_OnClick(object sender, RoutedEventArgs e)
    {
        var selected = RequireSelectedVaultForUi();
        if (selected is null)
        {
            return;
        }

        if (!VaultUiFormatter.IsVaultOpened(selected))
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Vault.Enter.NotOpened"),
                Text("Vault.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        VaultShellOpenService.OpenMountedVaultRoot(selected.MountLetter);
    }

    /// <summary>
    /// Same copy as CopyVaultPathRequested but for the current selection. It shows no dialog; it
    /// only sets the copied message and re-renders the page.
    /// </summary>
    private void CopyVaultPathButton_OnClick(object sender, RoutedEventArgs e)
    {
        var selected = SelectedVault();
        if (selected is null || string.IsNullOrWhiteSpace(selected.Path) || selected.Path == "-")
        {
            return;
        }

        VaultShellOpenService.CopyPath(selected.Path);
        _lastVaultMessage = Text("Vault.Action.Copied");
        RenderCurrentPage();
    }

    /// <summary>
    /// Central path for vault commands. Checks run in this order: service availability, selection,
    /// missing file, password, password confirmation, password length, edition size limit, mount
    /// letter, payload, create confirmation. Each failed check returns before IPC and before the
    /// busy state is set. The command then runs as an awaited job, and the reply is handled by
    /// branch.
    /// </summary>
    private async Task SendVaultCommandAsync(string command, bool bRequiresPassword)
    {
        // Only commands that RequiresExplicitVaultId reports as needing a vault id are blocked
        // when vault status is unavailable.
        if (!_vaultStatusAvailable && RequiresExplicitVaultId(command))
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Service.Unavailable"),
                Text("Vault.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (RequiresExplicitVaultId(command) && RequireSelectedVaultForUi() is null)
        {
            return;
        }

        var selectedVault = SelectedVault();
        // A vault whose file is reported missing cannot be opened, recovery-opened, locked or
        // dismounted. Create and register are not affected by this check.
        if ((command is "OpenVault" or "OpenVaultWithRecoveryKey" or "LockVault" or "DismountVault") &&
            selectedVault is not null &&
            VaultUiFormatter.IsVaultMissing(selectedVault))
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Vault.FileMissing"),
                Text("Vault.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The password comes from the create page when one is active. Otherwise it is empty, which
        // for a password command means prompting (OpenVault only) or refusing. CreateVault with no
        // create page ends at the PasswordRequired warning.
        var password = _vaultCreatePage?.Password ?? string.Empty;
        if (bRequiresPassword && string.IsNullOrWhiteSpace(password))
        {
            if (command == "OpenVault" && _vaultCreatePage is null)
            {
                // Cancelling the prompt returns silently. Confirming it with a blank value shows
                // PasswordRequired.
                if (!VaultDialogService.TryPromptVaultPassword(
                        this,
                        Text,
                        CreateCommandButtonFromText,
                        out password))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    _ = SwdMessageDialog.Show(
                        this,
                        Text("Error.Vault.PasswordRequired"),
                        Text("Vault.Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                _ = SwdMessageDialog.Show(
                    this,
                    Text("Error.Vault.PasswordRequired"),
                    Text("Vault.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }

        // The confirm check runs before the length check, so a short mismatched pair reports the
        // mismatch. The comparison is ordinal, so "Secret" and "secret" differ.
        if (command == "CreateVault" &&
            _vaultCreatePage is not null &&
            !string.Equals(password, _vaultCreatePage.ConfirmPassword, StringComparison.Ordinal))
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Vault.PasswordMismatch"),
                Text("Vault.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (command == "CreateVault" &&
            _vaultCreatePage is not null &&
            password.Length < MinimumVaultPasswordLength)
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Vault.PasswordTooShort"),
                Text("Vault.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Without Pro reported by the service, the size is overwritten with "1" on the create page
        // object itself, whatever the user entered.
        if (command == "CreateVault" && _vaultCreatePage is not null && !IsServicePro())
        {
            _vaultCreatePage.VaultSize = "1";
        }

        // The mount letter is chosen in order: the create page, then the selected vault trimmed,
        // then "S". For example, a stored letter " T " becomes "T", and a blank or "-" letter
        // becomes "S".
        var mountLetter = _vaultCreatePage?.MountLetter;
        if (string.IsNullOrWhiteSpace(mountLetter))
        {
            var selected = SelectedVault();
            mountLetter = string.IsNullOrWhiteSpace(selected?.MountLetter) || selected.MountLetter == "-"
                ? "S"
                : selected.MountLetter.Trim();
        }

        // Missing create page fields are sent as empty strings. The default name text and
        // DefaultVaultPath() are passed as fallbacks for the builder.
        var payload = VaultPayloadBuilder.BuildCommandPayload(
            _vaultCreatePage?.VaultName ?? string.Empty,
            _vaultCreatePage?.VaultPath ?? string.Empty,
            _vaultCreatePage?.VaultSize ?? string.Empty,
            mountLetter,
            _selectedVaultId,
            password,
            Text("Vault.DefaultName"),
            DefaultVaultPath());

        if (command == "CreateVault")
        {
            // The confirmation shows the target vault path from the built payload. Any answer
            // other than Yes aborts before the busy state is set.
            var confirmResult = SwdMessageDialog.Show(
                this,
                Text("Vault.Create.Confirm.Message") + Environment.NewLine + payload["vaultPath"],
                Text("Vault.Create.Confirm.Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                primaryButtonText: Text("Vault.Create.Confirm.Primary"),
                secondaryButtonText: Text("Vault.Create.Confirm.Secondary"));
            if (confirmResult != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The busy pair is set and rendered before the await so the Vault page shows the running
        // command. Every exit after this goes through the finally block.
        _bVaultCommandRunning = true;
        _vaultRunningCommand = command;
        if (_currentPage == AppPage.Vault)
        {
            RenderCurrentPage();
        }

        try
        {
            // Awaits job completion with a timeout chosen per command by VaultJobTimeoutFor.
            var response = await IpcJobAwaiter.SendAndAwaitCompletionAsync(
                _ipcClient,
                new IpcRequest
                {
                    Command = command,
                    Payload = payload
                },
                timeout: VaultJobTimeoutFor(command));
            var message = MessageFromResponse(response);
            _lastVaultMessage = message;
            AppendOperationLog(Text("Vault.Title"), message);
            // A license refusal calls EnsurePro and reloads status, and the finally block then
            // clears the busy state.
            if (!response.Success && IsLicenseGateResponse(response))
            {
                _featureGate.EnsurePro(this);
                await LoadStatusAsync(AppPage.Vault);
                return;
            }

            // An in-use mount letter shows the service message, offers a letter change, reloads
            // and returns. The original command is not retried.
            if (!response.Success && IsMountLetterInUse(response))
            {
                _ = SwdMessageDialog.Show(this, message, Text("Vault.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                await HandleMountLetterInUseAsync(response);
                await LoadStatusAsync(AppPage.Vault);
                return;
            }

            // Successful commands other than create apply the reply right away. A create is only
            // applied once the recovery key has been confirmed as saved below.
            if (response.Success && command != "CreateVault")
            {
                _isCreatingVault = false;
                ApplyVaultResponsePayload(response);
                if (response.Payload.TryGetValue("vaultId", out var vaultId) && !string.IsNullOrWhiteSpace(vaultId))
                {
                    _selectedVaultId = vaultId;
                }
                if (_currentPage == AppPage.Vault)
                {
                    RenderCurrentPage();
                }
            }

            if (response.Success && command == "OpenVault")
            {
                // An already-opened vault gets only an information dialog. The return skips the
                // status reload at the end, though the finally block still runs.
                if (IsVaultAlreadyOpenedResponse(response))
                {
                    _ = SwdMessageDialog.Show(
                        this,
                        message,
                        Text("Vault.Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                PromptEnterOpenedVault(response);
            }
            else if (!response.Success && command == "OpenVault" && IsVaultUnlockFailedResponse(response))
            {
                // Busy is cleared before the recovery offer so the page is not shown busy while
                // the dialog waits. The recovery open sets and clears its own busy state, and the
                // guard in EndVaultCommandBusy makes the final call in finally a no-op.
                EndVaultCommandBusy();
                var result = SwdMessageDialog.Show(
                    this,
                    Text("Vault.Open.UnlockFailedWithRecovery"),
                    Text("Vault.Title"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    primaryButtonText: Text("Vault.Open.UseRecoveryKey"),
                    secondaryButtonText: Text("Dialog.Cancel"));
                if (result == MessageBoxResult.Yes && selectedVault is not null)
                {
                    await OpenVaultWithRecoveryKeyAsync(selectedVault);
                }
            }
            else
            {
                // A successful create shows no generic dialog here; the recovery key dialog below
                // takes its place.
                if (command != "CreateVault" || !response.Success)
                {
                    _ = SwdMessageDialog.Show(
                        this,
                        message,
                        Text("Vault.Title"),
                        MessageBoxButton.OK,
                        response.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
            }

            // The recovery password is read from SensitivePayload, not Payload. If the save dialog
            // returns false, nothing more happens and the create page is kept.
            if (command == "CreateVault" &&
                response.SensitivePayload.TryGetValue("recoveryPassword", out var recoveryPassword) &&
                !string.IsNullOrWhiteSpace(recoveryPassword))
            {
                if (VaultRecoveryKeySaveDialog.Show(this, Text, response, VaultShellOpenService.OpenVaultFileDirectory))
                {
                    // The vaultId is forwarded only if the create reply carried one; otherwise an
                    // empty payload is sent.
                    var confirmPayload = new Dictionary<string, string>();
                    if (response.Payload.TryGetValue("vaultId", out var confirmVaultId))
                    {
                        confirmPayload["vaultId"] = confirmVaultId;
                    }

                    // No timeout is passed here, so IpcJobAwaiter's default applies.
                    var confirmResponse = await IpcJobAwaiter.SendAndAwaitCompletionAsync(
                        _ipcClient,
                        new IpcRequest { Command = IpcCommands.ConfirmRecoveryKeySaved, Payload = confirmPayload });
                    var confirmMessage = MessageFromResponse(confirmResponse);
                    _lastVaultMessage = confirmMessage;
                    AppendOperationLog(Text("Vault.Title"), confirmMessage);
                    // Only a confirmed save ends create mode, clears the create page and selects
                    // the new vault with its policy scope.
                    if (confirmResponse.Success)
                    {
                        _isCreatingVault = false;
                        _vaultCreatePage = null;
                        ApplyVaultResponsePayload(confirmResponse);
                        if (confirmResponse.Payload.TryGetValue("vaultId", out var confirmedVaultId) &&
                            !string.IsNullOrWhiteSpace(confirmedVaultId))
                        {
                            _selectedVaultId = confirmedVaultId;
                            EnsureVaultPolicyScope(confirmedVaultId);
                        }

                        if (_currentPage == AppPage.Vault)
                        {
                            RenderCurrentPage();
                        }

                        if (PromptVaultProtectionSetupIfNeeded())
                        {
                            await LoadStatusAsync(null);
                            // Returning here skips the Vault page reload, so the page chosen by
                            // the prompt stays shown.
                            return;
                        }
                    }
                    else
                    {
                        _ = SwdMessageDialog.Show(
                            this,
                            confirmMessage,
                            Text("Vault.Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }
            else if (response.Success && command == "CreateVault")
            {
                _ = SwdMessageDialog.Show(
                    this,
                    Text("Vault.Create.RecoveryKeyMissing"),
                    Text("Vault.Create.RecoveryKeyWarning.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            await LoadStatusAsync(AppPage.Vault);
        }
        finally
        {
            EndVaultCommandBusy();
        }
    }

    /// <summary>
    /// Clears the busy pair and re-renders the Vault page. It returns early when both are already
    /// clear, so calling it twice renders only once.
    /// </summary>
    private void EndVaultCommandBusy()
    {
        if (!_bVaultCommandRunning && string.IsNullOrWhiteSpace(_vaultRunningCommand))
        {
            return;
        }

        _bVaultCommandRunning = false;
        _vaultRunningCommand = string.Empty;
        if (_currentPage == AppPage.Vault)
        {
            RenderCurrentPage();
        }
    }

    /// <summary>
    /// Returns true only when the user accepted and navigation has happened, so callers render the
    /// page it chose instead of the Vault page. When both actions and triggers are missing, actions
    /// are shown first.
    /// </summary>
    private bool PromptVaultProtectionSetupIfNeeded()
    {
        if (!NeedsVaultProtectionSetup())
        {
            return false;
        }

        // Key choice, traced by case. With both missing, the Both texts are used and the button
        // leads to actions. With only actions missing, the Actions texts are used. With only the
        // trigger missing, or with neither missing but setup still needed, the Triggers texts and
        // the GoTriggers button are used.
        var actionsMissing = !HasVaultProtectionAction();
        var triggerMissing = !HasUsableTrigger();
        var titleKey = actionsMissing && triggerMissing
            ? "Vault.ProtectionSetupPrompt.Both.Title"
            : actionsMissing
                ? "Vault.ProtectionSetupPrompt.Actions.Title"
                : "Vault.ProtectionSetupPrompt.Triggers.Title";
        var messageKey = actionsMissing && triggerMissing
            ? "Vault.ProtectionSetupPrompt.Both.Message"
            : actionsMissing
                ? "Vault.ProtectionSetupPrompt.Actions.Message"
                : "Vault.ProtectionSetupPrompt.Triggers.Message";
        var primaryKey = actionsMissing
            ? "Vault.ProtectionSetupPrompt.GoActions"
            : "Vault.ProtectionSetupPrompt.GoTriggers";

        var result = SwdMessageDialog.Show(
            this,
            Text(messageKey),
            Text(titleKey),
            MessageBoxButton.YesNo,
            MessageBoxImage.Information,
            primaryButtonText: Text(primaryKey),
            secondaryButtonText: Text("UnifiedSettings.Later"));

        if (result == MessageBoxResult.Yes)
        {
            // Actions are set up on the Policy page and triggers on the Presence page.
            NavigateTo(actionsMissing ? AppPage.Policy : AppPage.Presence);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlocks a vault with its recovery key, then immediately starts a password change for that
    /// vault. The busy pair uses the name "OpenVaultWithRecoveryKey" and is cleared in finally
    /// without the guard EndVaultCommandBusy uses.
    /// </summary>
    private async Task OpenVaultWithRecoveryKeyAsync(VaultItem selectedVault)
    {
        if (!VaultDialogService.TryPromptVaultRecoveryKey(
                this,
                Text,
                CreateCommandButtonFromText,
                out var recoveryKey))
        {
            return;
        }

        // A confirmed but blank key shows RecoveryKeyRequired. A cancelled prompt returns
        // silently.
        if (string.IsNullOrWhiteSpace(recoveryKey))
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Vault.RecoveryKeyRequired"),
                Text("Vault.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _bVaultCommandRunning = true;
        _vaultRunningCommand = "OpenVaultWithRecoveryKey";
        if (_currentPage == AppPage.Vault)
        {
            RenderCurrentPage();
        }

        try
        {
            var payload = VaultPayloadBuilder.BuildRecoveryUnlockPayload(selectedVault, recoveryKey, Text("Vault.DefaultName"));
            var response = await IpcJobAwaiter.SendAndAwaitCompletionAsync(
                _ipcClient,
                new IpcRequest
                {
                    Command = IpcCommands.OpenVaultWithRecoveryKey,
                    Payload = payload
                });
            var message = MessageFromResponse(response);
            _lastVaultMessage = message;

            // Logs through LocalOperationLog with the message key, args, code and technical
            // detail, not AppendOperationLog. The detail reads, for example,
            // "OpenVaultWithRecoveryKey success=true code=…" because the bool text is lowercased.
            LocalOperationLog.AppendEvent(
                "Vault",
                eventName: "OpenVaultWithRecoveryKey",
                messageKey: response.MessageKey,
                messageArgs: response.MessageArgs,
                detail: $"OpenVaultWithRecoveryKey success={response.Success.ToString().ToLowerInvariant()} code={response.Code}",
                level: response.Success ? "Info" : "Warning",
                code: response.Code,
                technicalDetail: response.TechnicalDetail);

            if (response.Success)
            {
                _isCreatingVault = false;
                ApplyVaultResponsePayload(response);
                // The password change targets the local vault id unless the service returns a
                // non-blank vaultId.
                var resetVaultId = selectedVault.Id;
                if (response.Payload.TryGetValue("vaultId", out var vaultId) && !string.IsNullOrWhiteSpace(vaultId))
                {
                    _selectedVaultId = vaultId;
                    resetVaultId = vaultId;
                }

                if (_currentPage == AppPage.Vault)
                {
                    RenderCurrentPage();
                }

                _ = SwdMessageDialog.Show(
                    this,
                    Text("Vault.RecoveryUnlock.Success.ResetRequired"),
                    Text("Vault.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // The password change is awaited inside the try, so the busy state stays on until
                // it finishes.
                await ChangeVaultPasswordAsync(resetVaultId, fromRecoveryUnlock: true);
            }
            else
            {
                _ = SwdMessageDialog.Show(
                    this,
                    message,
                    Text("Vault.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            await LoadStatusAsync(AppPage.Vault);
        }
        finally
        {
            _bVaultCommandRunning = false;
            _vaultRunningCommand = string.Empty;
            if (_currentPage == AppPage.Vault)
            {
                RenderCurrentPage();
            }
        }
    }

    /// <summary>
    /// Overload by id. It makes the vault the current selection before delegating. An unknown id
    /// shows SelectionRequired and sends nothing.
    /// </summary>
    private async Task OpenVaultWithRecoveryKeyAsync(string vaultId)
    {
        var selectedVault = CurrentVaults().FirstOrDefault(item => item.Id == vaultId);
        if (selectedVault is null)
        {
            _ = SwdMessageDialog.Show(
                this,
                Text("Error.Vault.SelectionRequired"),
                Text("Vault.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _selectedVaultId = vaultId;
        await OpenVaultWithRecoveryKeyAsync(selectedVault);
    }
}
