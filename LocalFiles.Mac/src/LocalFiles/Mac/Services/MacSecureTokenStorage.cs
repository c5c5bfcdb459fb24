/*
 * Keeps one secret token per file ID in the macOS keychain as generic-password items. Every item
 * is built by GetRecord with the same fixed server and service values and the file ID as account.
 * Reads, writes and deletes for an ID therefore all address the same entry, and
 * ClearLocalCacheAsync can find every item by querying on server and service alone. The methods do
 * their work synchronously and return completed tasks to fit the asynchronous interface.
 */
using Foundation;
using LocalFiles.Common.Interfaces;
using Microsoft.Extensions.Logging;
using Security;
using System;
using System.Text;
using System.Threading.Tasks;

namespace LocalFiles.Mac.Services;

public class MacSecureTokenStorage : ISecureTokenStorage
{
    private const string KeychainServiceName = "DortaVo";
    private readonly ILogger<MacSecureTokenStorage> _logger;

    /// <summary>
    /// Builds the template used both as query and as item by every operation; only the account
    /// field tells one file's entry from another's.
    /// </summary>
    private SecRecord GetRecord(string account) => new SecRecord(SecKind.GenericPassword)
    {
        Server = KeychainServiceName,
        Service = KeychainServiceName,
        Account = account,
    };

    public MacSecureTokenStorage(ILogger<MacSecureTokenStorage> logger)
    {
        _logger = logger;
    }

    public Task<string?> GetTokenForFileAsync(string fileId)
    {
        if (string.IsNullOrWhiteSpace(fileId))
        {
            throw new ArgumentNullException("A file ID is required to retrieve the secure token.");
        }

        _logger.LogDebug("Retrieving secure token for file {fileId}", fileId);
        var result = SecKeyChain.QueryAsRecord(GetRecord(fileId), out var status);
        // A missing entry is no error: callers get null.
        if (status == SecStatusCode.ItemNotFound)
        {
            return Task.FromResult<string?>(null);
        }

        // Any status other than success or not-found throws, so callers can tell a failed read
        // from an absent token.
        if (status != SecStatusCode.Success)
        {
            throw new ApplicationException($"Could not retrieve secure token for {fileId}. Error: {status}");
        }

        if (result?.ValueData == null)
        {
            throw new ApplicationException($"Secure token for {fileId} contained no data.");
        }

        return Task.FromResult<string?>(result.ValueData.ToString());
    }

    public Task StoreTokenForFileAsync(string fileId, string token)
    {
        if (fileId == null || token == null)
        {
            throw new ArgumentNullException("A file ID and token are required to store a secure token.");
        }

        var record = GetRecord(fileId);
        record.ValueData = NSData.FromArray(Encoding.UTF8.GetBytes(token));

        _logger.LogDebug("Storing secure token for file {fileId}", fileId);
        // Adding an item that already exists fails with a duplicate status, so an existing entry
        // for this service and account is removed first. This turns a store into an overwrite.
        var getResult = SecKeyChain.FindGenericPassword(record.Service, record.Account, out _);
        if (getResult == SecStatusCode.Success)
        {
            _logger.LogTrace("Deleting existing secure token for file {fileId}", fileId);
            if (SecKeyChain.Remove(record) != SecStatusCode.Success)
            {
                throw new ApplicationException($"Could not delete existing token for file {fileId}");
            }
        }

        var status = SecKeyChain.Add(record);
        if (status != SecStatusCode.Success)
        {
            throw new ApplicationException($"Could not store token for {fileId}. Error: {status}");
        }

        _logger.LogTrace("Secure token for file {fileId} stored successfully", fileId);
        return Task.CompletedTask;
    }

    public Task ClearLocalCacheAsync()
    {
        // Errors here are logged rather than thrown, and entries that fail to delete simply stay
        // in the keychain.
        try
        {
            // Asks for up to int.MaxValue matches, in effect every item with this server and
            // service, whatever its account.
            var records = SecKeyChain.QueryAsRecord(new SecRecord(SecKind.GenericPassword)
            { 
                Server = KeychainServiceName, 
                Service = KeychainServiceName 
            }, int.MaxValue, out var status);

            if (status == SecStatusCode.ItemNotFound)
            {
                _logger.LogTrace("No secure tokens found");
                return Task.CompletedTask;
            }

            if (status != SecStatusCode.Success)
            {
                _logger.LogTrace("Could not query secure tokens. Error: {status}", status);
                return Task.CompletedTask;
            }

            if (records == null)
            {
                _logger.LogTrace("No secure tokens returned");
                return Task.CompletedTask;
            }

            foreach (var record in records)
            {
                if (record.Account == null)
                {
                    _logger.LogTrace("Record without account returned");
                    continue;
                }

                // Each entry is removed through a fresh GetRecord template rather than the
                // returned record, so removal matches on the same three fields used when storing.
                DeleteKeychainRecordForFile(record.Account);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not clear local cache");
        }

        return Task.CompletedTask;
    }

    private void DeleteKeychainRecordForFile(string account)
    {
        var keychainRecord = GetRecord(account);
        _logger.LogTrace("Deleting keychain entry for {account}", keychainRecord.Account);

        // A failed delete is only logged, so one stuck entry does not stop the loop in
        // ClearLocalCacheAsync from removing the rest.
        var status = SecKeyChain.Remove(keychainRecord);
        if (status != SecStatusCode.Success)
        {
            _logger.LogWarning("Could not delete secure token for file {fileId}: {status}", account, status);
        }
    }
}
