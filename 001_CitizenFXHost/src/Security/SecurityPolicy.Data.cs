/*
 * Adds the System.Data, System.Data.SqlTypes and System.Data.Common types to a CAS policy so that
 * sandboxed scripts can use in-memory tables, readers, commands, connections and SQL value types.
 * A caller passes in a CasPolicyBuilder, and the public method chains one Allow call per type onto
 * it and returns what the chain yields. The private predicate OpensXmlFile is the filter that the
 * DataSet and DataTable bindings run on each of their members. It marks the XML overloads that
 * take a file name, and the bindings then leave those out.
 */
using System.Reflection;
using DouglasDwyer.CasCore;

namespace CitizenFX.Host.Security;

/// <summary>
/// Defines security policies for CAS.
/// </summary>
public static partial class SecurityPolicy
{
    /// <summary>
    /// Each Allow call receives the value the previous call returned, and the method returns the
    /// value from the last call, so callers should keep using the returned builder rather than
    /// assume the argument was changed in place. Generic types such as DataRowComparer&lt;&gt;,
    /// EnumerableRowCollection&lt;&gt; and TypedTableBase&lt;&gt; are bound as open definitions
    /// through typeof with empty angle brackets. A type missing from this chain gets no binding
    /// here, so a script that uses it must be covered by some other part of the policy. To add a
    /// type, append another Allow with the same Accessibility level unless it needs a filter like
    /// the DataSet and DataTable entries.
    /// </summary>
    public static CasPolicyBuilder WithSandboxedSystemData(CasPolicyBuilder builder)
    {
        // Every binding uses Accessibility.Protected rather than public only, so scripts can also
        // reach protected members. They can therefore derive from the abstract bases listed here,
        // such as DbConnection, DbCommand, DbDataReader, DbParameter, DbTransaction, DataAdapter
        // and DbProviderFactory, and override or call their protected members. If one entry is
        // narrowed to public, subclasses of that type written in a script lose the protected
        // members declared on it.
        // DataSet and DataTable leave out their XML read and write overloads that open a file by
        // name.
        return builder
            .Allow(new TypeBinding(typeof(System.Data.DataReaderExtensions), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.UpdateStatus), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.XmlReadMode), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.XmlWriteMode), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.AcceptRejectRule), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.InternalDataCollectionBase), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.CommandBehavior), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.CommandType), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.ConflictOption), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.ConnectionState), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Constraint), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.ConstraintCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataColumn), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataColumnChangeEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataColumnChangeEventHandler), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataColumnCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.ConstraintException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DeletedRowInaccessibleException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DuplicateNameException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.InRowChangingEventException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.InvalidConstraintException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.MissingPrimaryKeyException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.NoNullAllowedException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.ReadOnlyException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.RowNotInTableException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.VersionNotFoundException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRelation), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRelationCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRow), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowAction), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowChangeEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowChangeEventHandler), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowComparer), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowComparer<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowExtensions), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowState), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowVersion), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataRowView), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SerializationFormat), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataSet), Accessibility.Protected).Where(x => !OpensXmlFile(x)))
            .Allow(new TypeBinding(typeof(System.Data.DataSetDateTime), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataSysDescriptionAttribute), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataTable), Accessibility.Protected).Where(x => !OpensXmlFile(x)))
            .Allow(new TypeBinding(typeof(System.Data.DataTableExtensions), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataTableClearEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataTableClearEventHandler), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataTableCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataTableNewRowEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataTableNewRowEventHandler), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataTableReader), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataView), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataViewManager), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataViewRowState), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataViewSetting), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DataViewSettingCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DBConcurrencyException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.DbType), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.EnumerableRowCollection<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.EnumerableRowCollectionExtensions), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.FillErrorEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.FillErrorEventHandler), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.ForeignKeyConstraint), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IColumnMapping), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IColumnMappingCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDataAdapter), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDataParameter), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDataParameterCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDataReader), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDataRecord), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDbCommand), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDbConnection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDbDataAdapter), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDbDataParameter), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IDbTransaction), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.IsolationLevel), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.ITableMapping), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.ITableMappingCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.KeyRestrictionBehavior), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.LoadOption), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.MappingType), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.MergeFailedEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.MergeFailedEventHandler), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.MissingMappingAction), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.MissingSchemaAction), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.ParameterDirection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.PropertyCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.StatementCompletedEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.StatementCompletedEventHandler), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Rule), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SchemaSerializationMode), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SchemaType), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlDbType), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.StateChangeEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.StateChangeEventHandler), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.StatementType), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.StrongTypingException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.TypedTableBase<>), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.TypedTableBaseExtensions), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.UniqueConstraint), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.UpdateRowSource), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.InvalidExpressionException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.EvaluateException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SyntaxErrorException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlChars), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlDateTime), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlDecimal), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlDouble), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlGuid), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlInt16), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlInt32), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlInt64), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlMoney), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlSingle), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlCompareOptions), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlString), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.StorageState), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlTypeException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlNullValueException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlTruncateException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlNotFilledException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlAlreadyFilledException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlXml), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.INullable), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlBinary), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlBoolean), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlByte), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.SqlTypes.SqlBytes), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.CatalogLocation), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DataAdapter), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DataColumnMapping), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DataColumnMappingCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DataTableMapping), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DataTableMappingCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbBatch), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbBatchCommand), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbBatchCommandCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbColumn), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbCommand), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbCommandBuilder), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbConnection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbConnectionStringBuilder), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbDataAdapter), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbDataReader), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbDataReaderExtensions), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbDataRecord), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbDataSource), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbDataSourceEnumerator), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbEnumerator), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbMetaDataCollectionNames), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbMetaDataColumnNames), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbParameter), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbParameterCollection), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbProviderFactory), Accessibility.Protected))
            // The provider registry loads provider types by name and hands out the host's providers,
            // so it is bound at None and grants none of its members.
            .Allow(new TypeBinding(typeof(System.Data.Common.DbProviderFactories), Accessibility.None))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbProviderSpecificTypePropertyAttribute), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.DbTransaction), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.GroupByBehavior), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.IDbColumnSchemaGenerator), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.IdentifierCase), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.RowUpdatedEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.RowUpdatingEventArgs), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.SchemaTableColumn), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.SchemaTableOptionalColumn), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(System.Data.Common.SupportedJoinOperators), Accessibility.Protected));
    }

    /// <summary>
    /// Whether the member is an XML read or write overload that takes a file name.
    /// </summary>
    private static bool OpensXmlFile(MemberInfo member)
    {
        // Only MethodInfo instances with one of these four exact, case-sensitive names are checked
        // any further, so properties, fields, events and constructors return false and stay
        // allowed. For a matching method, only the first parameter decides the result: a string
        // there is read as a file name and the member is dropped. For example,
        // DataSet.WriteXml(string fileName, XmlWriteMode mode) returns true and is excluded, while
        // WriteXml(Stream stream) returns false and stays available. Overloads that take a
        // TextReader, TextWriter, XmlReader or XmlWriter first are kept in the same way. Any new
        // file-based overload whose first parameter is not a string would pass this check.
        return member is MethodInfo { Name: "ReadXml" or "ReadXmlSchema" or "WriteXml" or "WriteXmlSchema" } method
            && method.GetParameters()[0].ParameterType == typeof(string);
    }
}
