/*
 * Records token grants and reverts as database rows and keeps an in-memory balance of available
 * and consumed tokens. Initialize computes that balance as purchased tokens minus the net sum of
 * non-archived rows. Do checks the balance under a lock and inserts a row, and it moves the
 * counters only if the insert succeeds. Archived rows drop out of the sums, and Archive and
 * ArchiveAll then reinitialize so the freed tokens count as available again. TokenTransactionMap
 * maps the entity to its NHibernate table.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.License;

public class TokenTransaction {
    /// <summary>
    /// Each instance gets a new Guid as its row id, and Do returns that id to the caller.
    /// </summary>
    protected internal virtual Guid TransactionId { get; set; } = Guid.NewGuid();

    protected internal virtual DateTime TransactionTime { get; set; }
    
    protected internal virtual int ScopeType { get; set; }
    protected internal virtual int ScopeId { get; set; }
    protected internal virtual int ConfigId { get; set; }

    protected internal virtual float TokensGranted { get; set; }
    protected internal virtual float TokensReverted { get; set; }

    protected internal virtual bool IsArchived { get; set; }
    
    // specifies the transactions to archive. For product core internal use only
    protected internal virtual bool ToArchive { get; set; }

    /// <summary>
    /// NHibernate uses this constructor and the virtual properties to load and proxy rows.
    /// </summary>
    protected internal TokenTransaction() { }

    /// <summary>
    /// Stamps the row with the current UTC time.
    /// </summary>
    private TokenTransaction(int scopeType, int scopeId, int configId, float tokensToBeGranted, float tokensToBeReverted) {
        TransactionTime = DateTime.UtcNow;
        ScopeType = scopeType;
        ScopeId = scopeId;
        ConfigId = configId;
        TokensGranted = tokensToBeGranted;
        TokensReverted = tokensToBeReverted;
    }

    /// <summary>
    /// Returns whether the insert succeeded, the new id (a default Guid if no row was built) and a
    /// message that stays empty on success.
    /// </summary>
    protected internal static (bool, Guid, string) Do(int configId, int scopeType, int scopeId, float tokensToBeGranted, float tokensToBeReverted) {
        bool isSuccess = false;
        Guid transactionId = default;
        string msg = System.String.Empty;
        
        InitializeIfNot();
        
        if (_isInitialized) {
            // The lock makes the balance check, the insert and the counter update one step, so two
            // concurrent grants cannot both pass on the same remaining balance.
            lock (_tokenLock) {
                // A net grant passes only if the balance stays at zero or above, and a net revert
                // always passes. With 10 available, granting 15 and reverting 3 needs 12 and
                // fails. Granting 5 and reverting 8 passes and raises the balance to 13.
                if ((_availableTokens - (tokensToBeGranted - tokensToBeReverted) >= 0 || tokensToBeGranted < tokensToBeReverted)) {
                    if (tokensToBeGranted < tokensToBeReverted) Log.Info($"Token is reverting. availableTokens => {_availableTokens}| tokensToBeGranted => {tokensToBeGranted} | tokensToBeReverted => {tokensToBeReverted}");
                    var transaction = new TokenTransaction(scopeType, scopeId, configId, tokensToBeGranted, tokensToBeReverted);
                    transactionId = transaction.TransactionId;
                    isSuccess = DBService.Insert(transaction);
                    // The counters change only after a successful insert, so the cache matches the
                    // rows that later sums will read.
                    if (isSuccess) {
                        float effectiveGrant = tokensToBeGranted - tokensToBeReverted;
                        _availableTokens -= effectiveGrant;
                        _consumedTokens += effectiveGrant;
                        Log.Info($"Done ({transactionId}) => {tokensToBeGranted} | {tokensToBeReverted} for {configId} | {scopeType} | {scopeId}");
                    } else {
                        Log.Error($"Unable to insert!!! Please check for DB connection issue.");
                        msg = "Unexpected error occurred. Please try again after some time";
                    }
                } else {
                    msg = "Tokens Unavailable!!!";
                }
            }
        } else {
            msg = "Unable to do transactions as it is not initialized";
        }
        return (isSuccess, transactionId, msg);
    }

    #region Token Calculation

    /// <summary>
    /// _consumedTokens is the net of non-archived grants and reverts, and _availableTokens is
    /// purchased minus that. Do and Initialize update both under _tokenLock.
    /// </summary>
    private static readonly object _tokenLock = new object();
    private static float _availableTokens = 0;
    private static float _consumedTokens = 0;
    private static bool _isInitialized = false;

    private static void InitializeIfNot() {
        if (!_isInitialized) Initialize();
    }

    /// <summary>
    /// forceInitialize recomputes even when already initialized. The flag is cleared first, so if
    /// the purchased lookup or the sum query throws, the exception is logged, false is returned and
    /// the next Do tries again.
    /// </summary>
    public static bool Initialize(bool forceInitialize = false) {
        try {
            if (!_isInitialized | forceInitialize) {
                _isInitialized = false;
                int availableTokens = ComputedLicenseDetails.GetTotalPurchasedTokens(true);
                lock (_tokenLock) {
                    _consumedTokens = ConsumedTokens();
                    _availableTokens = (availableTokens) - _consumedTokens;
                }
                Log.Info($"Total tokens purchased => {availableTokens}");
                Log.Info($"Total tokens consumed => {_consumedTokens}");
                Log.Info($"Total tokens available => {_availableTokens}");
                _isInitialized = true;
            }
        } catch (Exception ex) {
            Log.Exception(ex);
        }
        return _isInitialized;
    }
    
    public static float GetAvailableTokens() => _availableTokens;
    
    /// <summary>
    /// Do moves the same amount between the two counters, so their sum stays at the purchased total
    /// read by the last Initialize.
    /// </summary>
    public static float GetTotalTokens() => _availableTokens + _consumedTokens;

    /// <summary>
    /// Sums TokensGranted and TokensReverted over non-archived rows, narrowed by criterion if one
    /// is given, and returns granted minus reverted. Without global license details, or when the
    /// end date has passed, it skips the query and returns 0.
    /// </summary>
    private static float GetConsumedTokens(ICriterion? criterion, bool printLogs = false) {
        float tokenGranted = 0;
        float tokenReverted = 0;
        
        var globalLicenseDetails = GlobalLicenseDetails.Get();
        if (globalLicenseDetails == null) {
            if (printLogs) Log.Info("GlobalLicenseDetails is null!!!");
        } else if (globalLicenseDetails.licenseDetails == null) {
            if (printLogs) Log.Info("GlobalLicenseDetails.licenseDetails is null!!!");
        } else if (globalLicenseDetails.licenseDetails.endDate < DateTime.UtcNow) {
            if (printLogs) Log.Info($"License expired on {globalLicenseDetails.licenseDetails.endDate}");
        } else {
            var notArchivedCriterion = Restrictions.Where<TokenTransaction>(t => !t.IsArchived);
            
            var projectionList = Projections.ProjectionList();
            projectionList.Add(Projections.Sum<TokenTransaction>(t => t.TokensGranted));
            projectionList.Add(Projections.Sum<TokenTransaction>(t => t.TokensReverted));

            using var s = DBService.GetSession();
            ICriteria queryOver = s.CreateCriteria<TokenTransaction>()
                                    .SetProjection(projectionList)
                                    .Add(notArchivedCriterion);

            if (criterion != null) queryOver.Add(criterion);
            
            // Two sum projections give a single row. Sums over no matching rows come back null and
            // are read as 0.
            var result = queryOver.List<object[]>();
            if (printLogs) Log.Info($"query result => {result.ToJsonString()}");
            
            if (result[0].Length > 0) {
                tokenGranted = result[0][0] == null ? 0 : (float) result[0][0];
                tokenReverted = result[0][1] == null ? 0 : (float) result[0][1];
            }
            
            if (printLogs) {
                Log.Info($"Total tokens granted => {tokenGranted}");
                Log.Info($"Total tokens reverted => {tokenReverted}");
                Log.Info($"Total tokens consumed => {tokenGranted - tokenReverted}");
            }
        }

        float totalConsumedTokens = tokenGranted - tokenReverted;

        return totalConsumedTokens;
    }
    
    /// <summary>
    /// Net consumption over all non-archived rows, with logging; Initialize uses this.
    /// </summary>
    private static float ConsumedTokens() => GetConsumedTokens(null, true);

    /// <summary>
    /// Net consumption for one config across every scope, with the same license checks.
    /// </summary>
    public static float GetConsumedTokens(int configId) {
        var configCriteria = Restrictions.Where<TokenTransaction>(t => t.ConfigId == configId);
        return GetConsumedTokens(configCriteria);
    }
    
    public static float GetConsumedTokens(int configId, int scopeType, int scopeId) {
        var configCriteria = Restrictions.Where<TokenTransaction>(t => t.ConfigId == configId && t.ScopeType == scopeType && t.ScopeId == scopeId);
        return GetConsumedTokens(configCriteria);
    }

    internal static void Archive(int configId, int scopeType, int scopeId) {
        // Column names are built from the property names with the same conversion used for
        // TableName, and the values are bound as parameters.
        string query = $"UPDATE {TokenTransactionMap.TableName} SET {$"{nameof(IsArchived)}".CamelCaseToUnderscroreCase()} = true";
        query += $" WHERE {$"{nameof(ConfigId)}".CamelCaseToUnderscroreCase()} = :configId AND {$"{nameof(ScopeType)}".CamelCaseToUnderscroreCase()} = :scopeType AND {$"{nameof(ScopeId)}".CamelCaseToUnderscroreCase()} = :scopeId";

        int rowsUpdated = 0;
        using (var s = DBService.GetSession()) {
            rowsUpdated = s.CreateSQLQuery(query)
                .SetParameter("configId", configId)
                .SetParameter("scopeType", scopeType)
                .SetParameter("scopeId", scopeId)
                .ExecuteUpdate();
        }
        // Archived rows leave the consumed sum, so the balance is recomputed from the database to
        // return their tokens to the available count.
        Initialize(true);
        Log.Info($"Archived transactions for {configId} | {scopeType} | {scopeId}: {rowsUpdated}");
    }

    /// <summary>
    /// Same as Archive, but for every scope of the config.
    /// </summary>
    internal static void ArchiveAll(int configId) {
        string query = $"UPDATE {TokenTransactionMap.TableName} SET {$"{nameof(IsArchived)}".CamelCaseToUnderscroreCase()} = true";
        query += $" WHERE {$"{nameof(ConfigId)}".CamelCaseToUnderscroreCase()} = :configId";

        int rowsUpdated = 0;
        using (var s = DBService.GetSession()) {
            rowsUpdated = s.CreateSQLQuery(query)
                .SetParameter("configId", configId)
                .ExecuteUpdate();
        }
        Initialize(true);
        Log.Info($"Archived transactions for {configId} : {rowsUpdated}");
    }

    /// <summary>
    /// Only sets ToArchive on the rows, and they still count as consumed until ArchiveMarked
    /// archives them. A null or empty list is logged and nothing is updated.
    /// </summary>
    public static void SetToArchive(List<Guid> transactionIds) {
        if (transactionIds.IsNullOrEmpty()) {
            Log.Info($"TransactionIds is null or empty. So, returning!");
            return;
        }
        
        var set = $"{nameof(ToArchive)}".CamelCaseToUnderscroreCase() + " = true";
        using(var s = DBService.GetSession()) {
            s.CreateCriteria<TokenTransaction>()
                .Add(Restrictions.In(nameof(TransactionId), transactionIds))
                .Update(set);
        }
        Log.Info($"TransactionIds : {transactionIds.ToJsonString()}");
    }
    
    /// <summary>
    /// Archives rows by id directly, without calling Initialize, so the cached counters change only
    /// at the next forced Initialize.
    /// </summary>
    public static void SetArchived(List<Guid> transactionIds) {
        if (transactionIds.IsNullOrEmpty()) {
            Log.Info($"TransactionIds is null or empty. So, returning!");
            return;
        }

        var set = $"{nameof(IsArchived)}".CamelCaseToUnderscroreCase() + " = true";
        
        int rowsUpdated;
        using(var s = DBService.GetSession()) {
            rowsUpdated = s.CreateCriteria<TokenTransaction>()
                .Add(Restrictions.In(nameof(TransactionId), transactionIds))
                .Update(set);
        }
        Log.Info($"Archived TransactionIds: {transactionIds.ToJsonString()}, rows updated: {rowsUpdated}");
    }

    /// <summary>
    /// Turns each row of this config that SetToArchive flagged into an archived row.
    /// </summary>
    public static void ArchiveMarked(int configId) {
        var set = $"{nameof(IsArchived)}".CamelCaseToUnderscroreCase() + " = true";
        int rowsUpdated = 0;
        using(var s = DBService.GetSession()) {
            rowsUpdated = s.CreateCriteria<TokenTransaction>()
                .Add(Restrictions.Eq(nameof(ToArchive), true))
                .Add(Restrictions.Eq(nameof(ConfigId), configId))
                .Update(set);
        }
        Log.Info($"Archived transactions for {configId} : {rowsUpdated}");
    }
    #endregion
}

public class TokenTransactionMap : ClassMapping<TokenTransaction> {
    /// <summary>
    /// The table name is "productcore_" followed by the converted entity name, and Archive and
    /// ArchiveAll also use it in their raw SQL.
    /// </summary>
    internal static readonly string TableName = $"productcore_{$"{nameof(TokenTransaction)}".CamelCaseToUnderscroreCase()}";
    /// <summary>
    /// Maps every persisted property, with the Guid set on the entity as the id.
    /// </summary>
    public TokenTransactionMap() {
        Table(TableName);
        Id(x => x.TransactionId, map => { });
        Property(x => x.TransactionTime);
        Property(x => x.TokensGranted);
        Property(x => x.TokensReverted);
        Property(x => x.ConfigId);
        Property(x => x.ScopeType);
        Property(x => x.ScopeId);
        Property(x => x.IsArchived);
        Property(x => x.ToArchive);
    }
}
