using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Text;

namespace PririDex.Server.WebApi.Communication
{
    /// <summary>
    /// DataReader that holds the DB connection open while it is being enumerated.
    /// </summary>
    class DataReader : IDataReader, IDisposable
    {
        #region Private properties
        /// <summary>
        /// Held only to keep the connection alive while the reader exists. This class never closes
        /// or disposes it.
        /// </summary>
        private readonly object m_Con;
        private IDataReader m_Reader;
        private bool m_ReaderClosed;
        private bool mlogged;
        /// <summary>
        /// Not read anywhere in the shown code.
        /// </summary>
        private readonly WeakReference wr;
        #endregion

        #region IDataReader Member
        /// <summary>
        /// Constructor
        /// </summary>
        public DataReader(IDataReader reader, object con)
        {
            // Does not prevent collection: a weak reference to the object itself lets the
            // finalizer still run.
            wr = new WeakReference(this, false);
            m_Con = con;
            m_Reader = reader;
            // Throws only after the fields are set, so the finalizer of this half-built object
            // still runs Close, which skips the null m_Reader.
            if (m_Reader == null) { throw new System.Exception("Reader is Null"); };
        }

        /// <summary>
        /// Closes the data reader.
        /// </summary>
        public void Close()
        {
            Close(true);
        }
        /// <summary>
        /// Closes the inner reader if it has not been closed yet.
        /// </summary>
        public void Dispose()
        {
            if (!m_ReaderClosed)
            {
                Close();
            }
        }
        /// <summary>
        /// Advances the data reader to the next result.
        /// </summary>
        public bool NextResult()
        {
            return m_Reader.NextResult();
        }

        /// <summary>
        /// Advances the data reader to the next row, if multiple rows are returned.
        /// </summary>
        public bool Read()
        {
            return m_Reader.Read();
        }
        /// <summary>
        /// Gets the schema table from where the data was created.
        /// </summary>
        public DataTable GetSchemaTable()
        {
            return m_Reader.GetSchemaTable() ?? new DataTable();
        }

        /// <summary>
        /// Gets the current level of hierachy.
        /// </summary>
        public int Depth
        {
            get
            {
                return m_Reader.Depth;
            }
        }
        /// <summary>
        /// Gets a value indicating whether the data reader is closed.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                return m_Reader.IsClosed;
            }
        }

        /// <summary>
        /// Gets the number of rows affected.
        /// </summary>
        public int RecordsAffected
        {
            get
            {
                return m_Reader.RecordsAffected;
            }
        }

        /// <summary>
        /// Returns the field name for a particular ordinal.
        /// </summary>
        public string GetName(int i)
        {
            return m_Reader.GetName(i);
        }
        /// <summary>
        /// Returns the database type name for a particular ordinal (dependant on database provider).
        /// </summary>
        public string GetDataTypeName(int i)
        {
            return m_Reader.GetDataTypeName(i);
        }
        /// <summary>
        /// Returns the data type for a particular ordinal.
        /// </summary>
        public Type GetFieldType(int i)
        {
            return m_Reader.GetFieldType(i);
        }
        /// <summary>
        /// Returns the data content for a particular ordinal.
        /// </summary>
        public object GetValue(int i)
        {
            return m_Reader.GetValue(i);
        }
        /// <summary>
        /// Returns all the data content for the current row and places them in an object array.
        /// </summary>
        public int GetValues(object[] objects)
        {
            return m_Reader.GetValues(objects);
        }
        /// <summary>
        /// Returns the column ordinal (position) from a given field name.
        /// </summary>
        public int GetOrdinal(string name)
        {
            return m_Reader.GetOrdinal(name);
        }
        /// <summary>
        /// Returns the boolean content from a field
        /// </summary>
        public bool GetBoolean(int i)
        {
            return m_Reader.GetBoolean(i);
        }
        /// <summary>
        /// Returns the Byte content from a field.
        /// </summary>
        public byte GetByte(int i)
        {
            return m_Reader.GetByte(i);
        }
        /// <summary>
        /// Returns the Bytes content from a field.
        /// </summary>
        public long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferOffset, int length)
        {
            return m_Reader.GetBytes(i, fieldOffset, buffer, bufferOffset, length);
        }
        /// <summary>
        /// Returns the char content from a field.
        /// </summary>
        public char GetChar(int i)
        {
            return m_Reader.GetChar(i);
        }
        /// <summary>
        /// Returns the chars content from a field.
        /// </summary>
        public long GetChars(int i, long fieldOffset, char[]? buffer, int bufferOffset, int length)
        {
            return m_Reader.GetChars(i, fieldOffset, buffer, bufferOffset, length);
        }
        /// <summary>
        /// Returns the GUID content from a field
        /// </summary>
        public Guid GetGuid(int i)
        {
            return m_Reader.GetGuid(i);
        }
        /// <summary>
        /// Gets the System.Int16 content from a field
        /// </summary>
        public short GetInt16(int i)
        {
            // Reads through the indexer and Convert instead of the typed getter, so a provider
            // column of a different numeric type is converted and not rejected. A DBNull still
            // throws InvalidCastException.
            return System.Convert.ToInt16(m_Reader[i]);
        }
        /// <summary>
        /// Gets the System.Int32 content from a field
        /// </summary>
        public int GetInt32(int i)
        {
            return System.Convert.ToInt32(m_Reader[i]);
        }
        /// <summary>
        /// Gets the System.Int64 content from a field
        /// </summary>
        public long GetInt64(int i)
        {
            return System.Convert.ToInt64(m_Reader[i]);
        }
        /// <summary>
        /// Gets the System.Float content from a field
        /// </summary>
        public float GetFloat(int i)
        {
            // Unlike the other numeric getters, this calls the typed getter directly, so a column
            // that is not float can throw.
            return m_Reader.GetFloat(i);
        }
        /// <summary>
        /// Gets the System.Double content from a field
        /// </summary>
        public double GetDouble(int i)
        {
            return System.Convert.ToDouble(m_Reader[i]);
        }
        /// <summary>
        /// Gets the System.String content from a field
        /// </summary>
        public string GetString(int i)
        {
            // A DBNull value becomes an empty string instead of throwing.
            return System.Convert.ToString(m_Reader[i]) ?? string.Empty;
        }
        /// <summary>
        /// Gets the System.Decimal content from a field
        /// </summary>
        public decimal GetDecimal(int i)
        {
            return System.Convert.ToDecimal(m_Reader[i]);
        }
        /// <summary>
        /// Gets the System.DateTime content from a field
        /// </summary>
        public DateTime GetDateTime(int i)
        {
            return System.Convert.ToDateTime(m_Reader[i]);
        }
        /// <summary>
        /// Returns an IDataReader for a given ordinal.
        /// </summary>
        public IDataReader GetData(int i)
        {
            return m_Reader.GetData(i);
        }
        /// <summary>
        /// Returns whether or not a particular field is DBNull
        /// </summary>
        public bool IsDBNull(int i)
        {
            return m_Reader.IsDBNull(i);
        }
        /// <summary>
        /// Gets the number of columns in the current row.
        /// </summary>
        public int FieldCount
        {
            get
            {
                return m_Reader.FieldCount;
            }
        }
        /// <summary>
        /// Gets the field value for a column name
        /// </summary>
        public object this[string name]
        {
            get
            {
                return m_Reader[name];
            }
        }
        /// <summary>
        /// Gets the field value from an ordinal
        /// </summary>
        public object this[int i]
        {
            get
            {
                return m_Reader[i];
            }
        }
        #endregion

        /// <summary>
        /// Closes the data reader.
        /// </summary>
        private void Close(bool log)
        {
            // The flag makes repeated Close calls, including the one from the finalizer, release
            // the inner reader only once.
            if (!m_ReaderClosed)
            {
                m_Reader?.Close();
                m_Reader?.Dispose();
                m_ReaderClosed = true;
            }

            Dispose();

            // Non-short-circuit &, so both operands are evaluated. It only sets mlogged and has no
            // other effect.
            if (!mlogged & log)
            {
                mlogged = true;
            }
        }

        /// <summary>
        /// Safety net for readers that were never closed. It runs on the finalizer thread, so the
        /// inner reader may already be finalized by then.
        /// </summary>
        ~DataReader()
        {
            Close(false);
        }
    }
}
