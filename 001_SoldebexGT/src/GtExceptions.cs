using System;
using System.IO;
using System.Linq;

namespace Soldebex.GT {
    #region EGtException

    /// <summary>
    /// Generic GT exceptions
    /// </summary>
    public class EGtException : Exception {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtException() : base() {
        }

        /// <summary>
        /// Constructor with exception message
        /// </summary>
        /// <param name="AStr">Exception message</param>
        public EGtException(string AStr) : base(AStr) {
        }

        /// <summary>
        /// Constructor with message format and values
        /// </summary>
        /// <param name="AStr">Message format</param>
        /// <param name="args">Message values</param>
        public EGtException(string AStr, params object[] args) : base(args != null && args.Length > 0 ? String.Format(AStr, args) : AStr) {
        }

        /// <summary>
        /// Returns the GT error code if any
        /// </summary>
        /// <returns>An integer value</returns>
        public virtual int ErrCode() {
            // Zero means no specific GT code. Each subclass overrides this, and codes are grouped
            // by area in blocks of a thousand: 100 for licences, 1000 for CSV, 2000 for the GT
            // database, 3000 for stored data, 4000 for client data, 5000 for services, 6000 for
            // the client database, 7000 for actions, 8000 for spreadsheets, 9000 for images, 10000
            // for commands and 20000 for processes. A caller can still tell a plain EGtException
            // from the typed ones by this zero.
            return 0;
        }

    }
    #endregion

    #region EGtLicenceException

    /// <summary>
    /// Generic license exception
    /// </summary>
    public class EGtLicenceException : EGtException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtLicenceException() : base() {
        }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public EGtLicenceException(string AMessage) : base(AMessage) {
        }

        /// <summary>
        /// Constructor with message format and values
        /// </summary>
        /// <param name="AStr">Message format</param>
        /// <param name="args">Message values</param>
        public EGtLicenceException(string AStr, params object[] args) : base(AStr, args) {
        }

        /// <summary>
        /// Returns the GT error code (100)
        /// </summary>
        /// <returns>100</returns>
        public override int ErrCode() {
            // Base code of the licence group. The specific licence errors use 101 to 103, so a
            // caller can test for the range 100 to 199.
            return 100;
        }
    }

    /// <summary>
    /// License exception : No licence installed
    /// </summary>
    public class EGtNoLicenceInstalled : EGtLicenceException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtNoLicenceInstalled()
            : base("No licence installed.") {
        }
        /// <summary>
        /// Returns the GT error code (101)
        /// </summary>
        /// <returns>101</returns>
        public override int ErrCode() {
            // The message is fixed by the only constructor, so every instance reads "No licence
            // installed."
            return 101;
        }
    }

    /// <summary>
    /// License exception : Licence expired
    /// </summary>
    public class EGtLicenceExpired : EGtLicenceException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtLicenceExpired()
            : base("Licence expired") {
        }

        /// <summary>
        /// Constructor with message format and values
        /// </summary>
        /// <param name="AStr">Message format</param>
        /// <param name="args">Message values</param>
        public EGtLicenceExpired(string AStr, params object[] args)
            : base(AStr, args) {
        }

        /// <summary>
        /// Returns the GT error code (102)
        /// </summary>
        /// <returns>102</returns>
        public override int ErrCode() {
            // The default constructor fixes the message; the formatted constructor replaces it
            // with a caller-supplied text.
            return 102;
        }
    }

    /// <summary>
    /// License exception : Instance without licence
    /// </summary>
    public class EGtInstanceWithoutLicence : EGtLicenceException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtInstanceWithoutLicence()
            : base("Instance without licence") {
        }

        /// <summary>
        /// Constructor with message format and values
        /// </summary>
        /// <param name="AStr">Message format</param>
        /// <param name="args">Message values</param>
        public EGtInstanceWithoutLicence(string AStr, params object[] args)
            : base(AStr, args) {
        }

        /// <summary>
        /// Returns the GT error code (103)
        /// </summary>
        /// <returns>103</returns>
        public override int ErrCode() {
            // Last code in the licence group; a new licence error would take 104.
            return 103;
        }
    }
    #endregion

    #region Csv

    /// <summary>
    /// Generic Csv exception
    /// </summary>
    internal class ECsvException : EGtException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ECsvException() : base() {
        }

        /// <summary>
        /// Constructor with exception message
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public ECsvException(string AMessage) : base(AMessage) {
        }

        /// <summary>
        /// Constructor with message format and values
        /// </summary>
        /// <param name="AStr">Message format</param>
        /// <param name="args">Message values</param>
        public ECsvException(string AStr, params object[] args) : base(AStr, args) {
        }

        /// <summary>
        /// Returns the GT error code (1000)
        /// </summary>
        /// <returns>1000</returns>
        public override int ErrCode() {
            // Base code of the CSV group. The specific CSV errors use 1001 to 1009.
            return GtErrors.ERR_CLASS_CSV;
        }
    }

    /// <summary>
    /// Csv exception : Invalid Column Name
    /// </summary>
    internal class ECsvInvalidColumnName : ECsvException {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public ECsvInvalidColumnName(string AMessage) : base("Invalid column name " + AMessage) { }

        /// <summary>
        /// Returns the GT error code (1001)
        /// </summary>
        /// <returns>1001</returns>
        public override int ErrCode() {return GtErrors.ERR_CSV_INVALIDCOLUMNNAME;}
    }

    /// <summary>
    /// Csv exception : Invalid Column Index
    /// </summary>
    internal class ECsvInvalidColumnIndex : ECsvException {
        /// <summary>
        /// Returns the GT error code (1002)
        /// </summary>
        /// <returns>1002</returns>
        public override int ErrCode() {return GtErrors.ERR_CSV_INVALIDCOLUMNINDEX;}
    }

    /// <summary>
    /// Csv exception : Invalid Row Index
    /// </summary>
    internal class ECsvInvalidRowIndex : ECsvException {
        /// <summary>
        /// Returns the GT error code (1003)
        /// </summary>
        /// <returns>1003</returns>
        public override int ErrCode() {return GtErrors.ERR_CSV_INVALIDROWINDEX;}
    }

    /// <summary>
    /// Csv exception : Duplicate column
    /// </summary>
    internal class ECsvHasDuplicateColumn : ECsvException {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public ECsvHasDuplicateColumn(string AMessage)
            : base(String.Format("Column {0} already in CSV",AMessage)) { }
        /// <summary>
        /// Returns the GT error code (1004)
        /// </summary>
        /// <returns>1004</returns>
        public override int ErrCode() {return GtErrors.ERR_CSV_DUPLICATECOLUMN;}
    }

    /// <summary>
    /// Csv exception : Error opening file
    /// </summary>
    internal class ECsvCantOpenFile : ECsvException {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public ECsvCantOpenFile(string AMessage) : base(AMessage) { }
        /// <summary>
        /// Returns the GT error code (1005)
        /// </summary>
        /// <returns>1005</returns>
        public override int ErrCode() {return GtErrors.ERR_CSV_CANTOPENFILE;}
    }

    /// <summary>
    /// Csv exception : empty file
    /// </summary>
    internal class ECsvEmptyFile : ECsvException {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public ECsvEmptyFile(string AMessage)
            : base(String.Format("File {0} is empty", AMessage)) { }
        /// <summary>
        /// Returns the GT error code (1006)
        /// </summary>
        /// <returns>1006</returns>
        public override int ErrCode() {return GtErrors.ERR_CSV_EMPTYFILE;}
    }

    /// <summary>
    /// Csv exception : number of columns exceeds header
    /// </summary>
    internal class ECsvRowMoreColumnsThanHeaders : ECsvException {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public ECsvRowMoreColumnsThanHeaders(string AMessage)
            : base(String.Format("row {0} contains more columns than headers",
                                 AMessage)) { }
        /// <summary>
        /// Returns the GT error code (1007)
        /// </summary>
        /// <returns>1007</returns>
        public override int ErrCode() { return GtErrors.ERR_CSV_MORECOLUMNSTHANHEADERS; }
    }

    /// <summary>
    /// Csv exception : invalid column height
    /// </summary>
    internal class ECsvCheckColumnsHeights : ECsvException {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public ECsvCheckColumnsHeights(string AMessage)
            : base("Incoherent column heights for column {0}", AMessage) { }
        /// <summary>
        /// Returns the GT error code (1008)
        /// </summary>
        /// <returns>1008</returns>
        public override int ErrCode() { return GtErrors.ERR_CSV_CHECKCOLUMNSHEIGHTS; }
    }

    /// <summary>
    /// Csv exception : invalid join columns
    /// </summary>
    internal class ECsvJoinError : ECsvException {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public ECsvJoinError(string AMessage) : base(AMessage) { }
        /// <summary>
        /// Returns the GT error code (1009)
        /// </summary>
        /// <returns>1009</returns>
        public override int ErrCode() { return GtErrors.ERR_CSV_JOINERROR; }
    }

    #endregion

    #region CalDB
    /// <summary>
    /// Generic GT Database exceptions
    /// </summary>
    internal class ECalDBException : EGtException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ECalDBException() : base() {
        }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public ECalDBException(string AStr) : base(AStr) {
        }
        
        /// <summary>
        /// Message format with values constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public ECalDBException(string AStr, params object[] args) : base(AStr, args) {
        }

        /// <summary>
        /// Returns the GT error code (2000)
        /// </summary>
        /// <returns>2000</returns>
        public override int ErrCode() {
            // Base code of the GT database group. ECalDBSQL uses 2001.
            return GtErrors.ERR_CLASS_CALDB;
        }
    }

    /// <summary>
    /// GT database exception : SQL exception
    /// </summary>
    internal class ECalDBSQL : ECalDBException {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public ECalDBSQL(string AStr) : base(AStr) {
        }
        
        /// <summary>
        /// Message constructor with SQL statement
        /// </summary>
        /// <param name="AStr">exception message</param>
        /// <param name="ASQL">SQL statement</param>
        public ECalDBSQL(string AStr, string ASQL)
            : base("{0}\r\n{1}", AStr, ASQL) {
        }

        /// <summary>
        /// Returns the GT error code (2001)
        /// </summary>
        /// <returns>2001</returns>
        public override int ErrCode() {
            // The two-argument constructor puts the SQL statement on its own line after the
            // message, separated by CR LF.
            return GtErrors.ERR_CALDB_SQLERROR;
        }
    }
    #endregion

    #region EGtProcess
    /// <summary>
    /// Generic process exception
    /// </summary>
    internal class EGtProcess : EGtException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtProcess() : base() {
        }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtProcess(string AStr) : base(AStr) {
        }

        /// <summary>
        /// Returns the GT error code (20000)
        /// </summary>
        /// <returns>20000</returns>
        public override int ErrCode() {
            // Base code of the process group. Fixed codes 20001 to 20004 sit in this range, and so
            // do the computed codes of EGtProcessError.
            return GtErrors.ERR_CLASS_PROCESS;
        }
    }

    /// <summary>
    /// Process Exception : Timeout
    /// </summary>
    internal class EGtProcessTimeout : EGtProcess {
        /// <summary>
        /// Returns the GT error code (20001)
        /// </summary>
        /// <returns>20001</returns>
        public override int ErrCode() {
            // Only a default constructor exists, so the text is the default Exception message.
            return GtErrors.ERR_PROC_TIMEOUT;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtProcessTimeout() : base() {
        }
    }

    /// <summary>
    /// Process exception : Exec() cannot start
    /// </summary>
    internal class EGtProcessExecException : EGtProcess {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtProcessExecException(string AStr) : base(AStr) {}

        /// <summary>
        /// Returns the GT error code (20002)
        /// </summary>
        /// <returns>20002</returns>
        public override int ErrCode() {return GtErrors.ERR_PROC_EXECEXCEPTION;}
    }

    /// <summary>
    /// Process exception : Kill() running process failed
    /// </summary>
    internal class EGtProcessKillException : EGtProcess {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtProcessKillException(string AStr) : base(AStr) { }

        /// <summary>
        /// Returns the GT error code (20003)
        /// </summary>
        /// <returns>20003</returns>
        public override int ErrCode() { return GtErrors.ERR_PROC_KILLEXCEPTION; }
    }

    /// <summary>
    /// Process exception : Cannot find executable
    /// </summary>
    internal class EGtProcessCantFileExe : EGtProcess {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtProcessCantFileExe(string AStr) : base(AStr) { }

        /// <summary>
        /// Returns the GT error code (20004)
        /// </summary>
        /// <returns>20004</returns>
        public override int ErrCode() { return GtErrors.ERR_PROC_CANTFINDEXE; }
    }

    /// <summary>
    /// Process exception : cannot start process
    /// </summary>
    internal class EGtProcessError : EGtProcess {
        /// <summary>
        /// Process error code
        /// </summary>
        private int m_Code;

        /// <summary>
        /// Message constructor with code
        /// </summary>
        /// <param name="AErrCode">code</param>
        /// <param name="AErrMsg">exception message</param>
        public EGtProcessError(int AErrCode, string AErrMsg) :
            base(String.Format("Error code: {0}\r\nMessage: {1}", AErrCode % 1000, AErrMsg)) {
                // The message shows only the code modulo 1000, while ErrCode adds the full code to
                // 20000. For example, AErrCode 1234 shows "Error code: 234" and ErrCode returns
                // 21234. AErrCode 5 shows 5 and returns 20005, the same value as the fixed process
                // codes 20001 to 20004 would give for 1 to 4.
                m_Code = AErrCode;
            }

        /// <summary>
        /// Returns the GT error code (20000 + code)
        /// </summary>
        /// <returns>20000 + code</returns>
        public override int ErrCode() { return GtErrors.ERR_CLASS_PROCESS + m_Code; }
    }

    #endregion

    #region EGtCalData

    /// <summary>
    /// Generic exception modèle
    /// </summary>
    public class EGtCalData : EGtException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtCalData() : base() { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtCalData(string AStr, params object[] args) : base(AStr, args) { }


        /// <summary>
        /// Returns the GT error code (3000)
        /// </summary>
        /// <returns>3000</returns>
        public override int ErrCode() { return GtErrors.ERR_CLASS_CALDATA; }
    }

    /// <summary>
    /// Modèle not found exception
    /// </summary>
    public class EGtCalDataNotFound : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3001)
        /// </summary>
        /// <returns>3001</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_NOTFOUND; }

        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataNotFound(string AStr, params object[] args) : base(AStr, args) { }
    }

    /// <summary>
    /// Session exist exception
    /// </summary>
    public class EGtCalDataSessionExist : EGtCalData
    {
        /// <summary>
        /// Returns the GT error code (3030)
        /// </summary>
        /// <returns>3030</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_SESSION_EXIST; }


        /// <summary>
        /// Default Constructor
        /// </summary>
        public EGtCalDataSessionExist()
        {
        }


        /// <summary>
        /// Constructor with message format and values
        /// </summary>
        /// <param name="AMsg">message format</param>
        /// <param name="AArgs">message values</param>
        public EGtCalDataSessionExist(String AMsg, params object[] AArgs) : base(AMsg, AArgs) { }
    }

    /// <summary>
    /// Duplicate name constructor
    /// </summary>
    public class EGtCalDataDuplicateName : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3002)
        /// </summary>
        /// <returns>3002</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_DUPLICATENAME; }

        /// <summary>
        /// Duplicate name constructor
        /// </summary>
        /// <param name="ATable">table</param>
        /// <param name="AName">name</param>
        public EGtCalDataDuplicateName(GTDBConsts.GTTable ATable, String AName) :
            base("Duplicate name for {0}: {1}", ATable.ToString(), AName) { }
    }

    /// <summary>
    /// Duplicate email exception
    /// </summary>
    public class EGtCalDataDuplicateEmail : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3036)
        /// </summary>
        /// <returns>3036</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_DUPLICATEEMAIL; }

        /// <summary>
        /// Duplicate email constructor
        /// </summary>
        /// <param name="ATable">table</param>
        /// <param name="AName">email</param>
        public EGtCalDataDuplicateEmail(GTDBConsts.GTTable ATable, String AName) :
            base("Duplicate email for {0}: {1}", ATable.ToString(), AName) {}
    }

    /// <summary>
    /// Dependencies exception
    /// </summary>
    internal class EGtCalDataDependencies : EGtCalData {
        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtCalDataDependencies(string AStr, params object[] args) : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (3003)
        /// </summary>
        /// <returns>3003</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_DEPENDENCIES; }
    }

    /// <summary>
    /// Exception : type mismatch
    /// </summary>
    internal class EGtCalDataTypeMismatch : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3004)
        /// </summary>
        /// <returns>3004</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_TYPEMISMATCH; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtCalDataTypeMismatch() : base() { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtCalDataTypeMismatch(string AStr, params object[] args) : base(AStr, args) { }
    }

    /// <summary>
    /// Exception blob null
    /// </summary>
    internal class EGtCalDataNullBlob : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3005)
        /// </summary>
        /// <returns>3005</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_NULLBLOB; }

        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataNullBlob(string AStr, params object[] args)
            : base(AStr, args) {}
    }

    /// <summary>
    /// Exception : cannot load qst
    /// </summary>
    internal class EGtCalDataQstLoad : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3006)
        /// </summary>
        /// <returns>3006</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_QSTLOAD; }

        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AStr">message</param>
        public EGtCalDataQstLoad(string AStr) : base("Cannot load qst:" + AStr) { }
    }

    /// <summary>
    /// Exception : file doesn't exists
    /// </summary>
    internal class EGtCalDataCantFindFile : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3007)
        /// </summary>
        /// <returns>3007</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_CANTFINDFILE; }

        /// <summary>
        /// File name message constructor
        /// </summary>
        /// <param name="AStr">file name</param>
        public EGtCalDataCantFindFile(string AStr)
            : base("File '{0}' does not exists", AStr) { }
    }

    /// <summary>
    /// Exception : cannot delete current user
    /// </summary>
    internal class EGtCalDataCannotDeleteCurrentUser : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3008)
        /// </summary>
        /// <returns>3008</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_CANNOTDELETECURRENTUSER; }

        /// <summary>
        /// Message constructor
        /// </summary>
        public EGtCalDataCannotDeleteCurrentUser() :
            base("Cannot delete current user") { }
    }

    /// <summary>
    /// Exception : campaign not found
    /// </summary>
    internal class EGtCalDataCampaignNotFound : EGtCalData {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtCalDataCampaignNotFound() : base() { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtCalDataCampaignNotFound(string AStr, params object[] args)
            : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (3009)
        /// </summary>
        /// <returns>3009</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_CAMPAINNOTFOUND; }
    }

    /// <summary>
    /// Exception : campaign already closed
    /// </summary>
    internal class EGtCalDataCampaignAlreadyClosed : EGtCalData {
        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataCampaignAlreadyClosed(string AStr, params object[] args)
            : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (3010)
        /// </summary>
        /// <returns>3010</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_CAMPAINALREADYCLOSED; }
    }

    /// <summary>
    /// Exception : campaign closed
    /// </summary>
    internal class EGtCalDataCampaignClosed : EGtCalData {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AModelName">model name</param>
        /// <param name="ADateArrete">campaign date</param>
        public EGtCalDataCampaignClosed(String AModelName, DateTime ADateArrete)
            : base("Campain {0}:{1} closed", AModelName, ConvertUtils.ToDateArreteFmt(ADateArrete, false)) { }

        /// <summary>
        /// Returns the GT error code (3011)
        /// </summary>
        /// <returns>3011</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_CAMPAINCLOSED; }
    }

    /// <summary>
    /// Exception : campaign not closed
    /// </summary>
    internal class EGtCalDataCampaignNotClosed : EGtCalData {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AMdlName">model name</param>
        /// <param name="ADateArrete">campaign date</param>
        public EGtCalDataCampaignNotClosed(String AMdlName, DateTime ADateArrete)
            : base("Campaign {0}:{1} is not closed", AMdlName, ConvertUtils.ToDateArreteFmt(ADateArrete, false)) { }

        /// <summary>
        /// Returns the GT error code (3012)
        /// </summary>
        /// <returns>3012</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_CAMPAINNOTCLOSED; }
    }

    /// <summary>
    /// Exception : invalid import archive
    /// </summary>
    internal class EGtCalDataInvalidImportArchive : EGtCalData {
        /// <summary>
        /// Message constructort
        /// </summary>
        public EGtCalDataInvalidImportArchive(): base("Invalid import file") { }

        /// <summary>
        /// Returns the GT error code (3013)
        /// </summary>
        /// <returns>3013</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDIMPORTARCHIVE; }
    }

    /// <summary>
    /// Exception : invalid import archive DB version
    /// </summary>
    internal class EGtCalDataInvalidImportDBVersion: EGtCalData {
        /// <summary>
        /// Message constructor with import DB version
        /// </summary>
        /// <param name="AVersion">DB version</param>
        public EGtCalDataInvalidImportDBVersion(int AVersion)
            : base("Import DBVersion {0} not compatible with DBVersion {1}", 
            AVersion, 31) { }

        /// <summary>
        /// Returns the GT error code (3014)
        /// </summary>
        /// <returns>3014</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDIMPORTDBVERSION; }
    }

    /// <summary>
    /// Exception : invalid data
    /// </summary>
    internal class EGtCalDataInvalidData : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3015)
        /// </summary>
        /// <returns>3015</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDIDATA; }

        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AStr">message</param>
        public EGtCalDataInvalidData(string AStr) : base(AStr) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        /// <param name="args">message values</param>
        public EGtCalDataInvalidData(string AStr, params object[] args) : base(AStr, args) { }
    }

    /// <summary>
    /// Exception : invalid character in name
    /// </summary>
    internal class EGtCalDataInvalidCharsInName : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3016)
        /// </summary>
        /// <returns>3016</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDCHARSINNAME; }

        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataInvalidCharsInName(string AStr, params object[] args)
            : base(AStr, args) { }
    }

    /// <summary>
    /// Exception : empty name
    /// </summary>
    internal class EGtCalDataEmptyName : EGtCalData {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtCalDataEmptyName(string AStr) : base(AStr) { }

        /// <summary>
        /// Returns the GT error code (3017)
        /// </summary>
        /// <returns>3017</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_EMPTYNAME; }
    }

    /// <summary>
    /// Exception : unknow action type
    /// </summary>
    internal class EGtCalDataUnkownActionType : EGtCalData {
        /// <summary>
        /// Constructor with unknonwn type
        /// </summary>
        /// <param name="AType">Unkown action type</param>
        public EGtCalDataUnkownActionType(int AType) :
            base("Unknown action type {0}",AType) { }
        /// <summary>
        /// Returns the GT error code (3018)
        /// </summary>
        /// <returns>3018</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_UNKOWNACTIONTYPE; }
    }

    /// <summary>
    /// Exception : cannot load answers
    /// </summary>
    internal class EGtCalDataCannotLoadAnswer : EGtCalData {
        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataCannotLoadAnswer(string AStr, params object[] args)
            : base(AStr, args) { }
        /// <summary>
        /// Returns the GT error code (3019)
        /// </summary>
        /// <returns>3019</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_CANNOTLOADANSWER; }
    }

    /// <summary>
    /// Exception : Qst already closed
    /// </summary>
    internal class EGtCalDataQstAlreadyClosed : EGtCalData {
        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataQstAlreadyClosed(string AStr, params object[] args)
            : base(AStr, args) { }
        /// <summary>
        /// Returns the GT error code (3020)
        /// </summary>
        /// <returns>3020</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_QSTALREADYCLOSED; }
    }

    /// <summary>
    /// Code 3037 is out of sequence with its neighbour EGtCalDataQstAlreadyClosed (3020). The codes
    /// in this group are assigned as they are added, so numeric order does not follow declaration
    /// order.
    /// </summary>
    internal class EGtCalDataQstAlreadyOpen : EGtCalData {
        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataQstAlreadyOpen(string AStr, params object[] args)
            : base(AStr, args) { }
        /// <summary>
        /// Returns the GT error code (3037)
        /// </summary>
        /// <returns>3037</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_QSTALREADYOPEN; }
    }

    /// <summary>
    /// Exception : Unique message cannot be deleted
    /// </summary>
    internal class EGtCalDataCannotDeleteUniqueMessage : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3021)
        /// </summary>
        /// <returns>3021</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_CANNOTDELETEUNIQUEMESSAGE; }

        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataCannotDeleteUniqueMessage(string AStr, params object[] args)
            : base(AStr, args) { }
    }

    /// <summary>
    /// Exception : Pending or started histogram cannot be deleted
    /// </summary>
    internal class EGtCalDataCannotDeleteHistoPendingOrInProgress : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3022)
        /// </summary>
        /// <returns>3022</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_CANNOTDELETEHISTOPENDINGORINPROGRESS; }

        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataCannotDeleteHistoPendingOrInProgress(string AStr, params object[] args)
            : base(AStr, args) { }
    }

    /// <summary>
    /// Exception : user password does not match entered value 
    /// </summary>
    internal class EGtCalDataOldPasswordMismatch : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3023)
        /// </summary>
        /// <returns>3023</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_OLDPASSWORDMISMATCH; }

        /// <summary>
        /// Message constructor
        /// </summary>
        public EGtCalDataOldPasswordMismatch() :
            base("The previous password provided is incorrect.") { }
    }

    /// <summary>
    /// Exception : no valid user/email found
    /// </summary>
    internal class EGtCalDataNoValidUserEmailException : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3024)
        /// </summary>
        /// <returns>3024</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDUSEREMAIL; }

        /// <summary>
        /// Message constructor
        /// </summary>
        public EGtCalDataNoValidUserEmailException() :
            base("User or Email not valid.") { }
    }

    /// <summary>
    /// Exception : unable to send email
    /// </summary>
    internal class EGtCalDataUnableToSendMail : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3025)
        /// </summary>
        /// <returns>3025</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_UNABLETOSENDMAIL; }

        /// <summary>
        /// Message constructor
        /// </summary>
        public EGtCalDataUnableToSendMail() :
            base("Unable to send email.") { }
    }

    /// <summary>
    /// Exception : forgot password feature disabled
    /// </summary>
    internal class EGtCalDataForgotPasswordFeatureDisabled : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3026)
        /// </summary>
        /// <returns>3026</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_FORGOTPASSWORDFEATUREDISABLED; }

        /// <summary>
        /// Message constructor
        /// </summary>
        public EGtCalDataForgotPasswordFeatureDisabled() :
            base("ForgotPassword feature is disabled.") { }
    }

    /// <summary>
    /// Exception : User already connected, cannot delete
    /// </summary>
    internal class EGtCalDataUserAlreadyConnected : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3027)
        /// </summary>
        /// <returns>3027</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_USERALREADYCONNECTED; }

        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataUserAlreadyConnected(string AStr, params object[] args)
            : base(AStr, args) { }
        
    }

    /// <summary>
    /// Exception : MessageNullOverrideTo
    /// </summary>
    internal class EGtCalDataMessageNullOverrideTo : EGtCalData {
        /// <summary>
        /// Returns the GT error code (3028)
        /// </summary>
        /// <returns>3028</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_MESSAGENULLOVERRIDETO; }

        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtCalDataMessageNullOverrideTo(string AStr, params object[] args)
            : base(AStr, args) { }
        
    }

    /// <summary>
    /// Exception : must use mandatory email validation
    /// </summary>
    internal class EGtCalDataUseMandatoryEMailValidation : EGtCalData {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtCalDataUseMandatoryEMailValidation(string AStr) : base(AStr) { }

        /// <summary>
        /// Returns the GT error code (3029)
        /// </summary>
        /// <returns>3029</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_MANDATORY_USEEMAILVALIDATION; }
    }

    /// <summary>
    /// Password rule errors use 3031 to 3035. They are declared in the order 3031, 3034, 3032,
    /// 3035, 3033, so check the numbers rather than the position before adding a new one.
    /// </summary>
    internal class EGtCalDataInvalidPasswordSyntax : EGtCalData
    {
        /// <summary>
        /// Returns the GT error code (3031)
        /// </summary>
        /// <returns>3031</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDPASSWORD_SYNTAX; }
        
        /// <summary>
        /// No message argument, so the chained EGtCalData default constructor leaves the default
        /// Exception text. Callers distinguish the rule that failed by ErrCode alone.
        /// </summary>
        public EGtCalDataInvalidPasswordSyntax()
        {
        }
    }

    /// <summary>
    /// Dictionary-based password rejection, code 3034.
    /// </summary>
    internal class EGtCalDataInvalidPasswordDictionary : EGtCalData
    {
        /// <summary>
        /// Returns the GT error code (3034)
        /// </summary>
        /// <returns>3034</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDPASSWORD_DICTIONARY; }

        /// <summary>
        /// Carries no message; ErrCode is the only information.
        /// </summary>
        public EGtCalDataInvalidPasswordDictionary()
        {
        }

    }

    /// <summary>
    /// Previous-password rule, code 3032.
    /// </summary>
    internal class EGtCalDataInvalidPasswordPrevious : EGtCalData
    {
        /// <summary>
        /// Returns the GT error code (3032)
        /// </summary>
        /// <returns>3032</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDPASSWORD_PREVIOUS; }

        /// <summary>
        /// Carries no message; ErrCode is the only information.
        /// </summary>
        public EGtCalDataInvalidPasswordPrevious()
        {
        }

    }

    /// <summary>
    /// Login-based password rule, code 3035.
    /// </summary>
    internal class EGtCalDataInvalidPasswordLogin : EGtCalData
    {
        /// <summary>
        /// Returns the GT error code (3035)
        /// </summary>
        /// <returns>3035</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDPASSWORD_LOGIN; }

        /// <summary>
        /// Carries no message; ErrCode is the only information.
        /// </summary>
        public EGtCalDataInvalidPasswordLogin()
        {
        }

    }

    /// <summary>
    /// Minimum-lifetime password rule, code 3033.
    /// </summary>
    internal class EGtCalDataInvalidPasswordMinLifeTime : EGtCalData
    {
        /// <summary>
        /// Returns the GT error code (3033)
        /// </summary>
        /// <returns>3033</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_INVALIDPASSWORD_MINLIFETIME; }

        /// <summary>
        /// Carries no message; ErrCode is the only information.
        /// </summary>
        public EGtCalDataInvalidPasswordMinLifeTime()
        {
        }

    }


    /// <summary>
    /// LDAP authentication error, code 3038. Subclasses that do not override ErrCode report 3038 as
    /// well.
    /// </summary>
    internal class EGtCalDataLdapAuthentificationError : EGtCalData
    {
        /// <summary>
        /// Returns the GT error code (3038)
        /// </summary>
        /// <returns>3038</returns>
        public override int ErrCode() { return GtErrors.ERR_CALDATA_LDAP_AUTHENTIFICATION_ERROR; }


        /// <summary>
        /// Formatting happens in EGtException, and only when args is non-empty. With no args, AStr
        /// is kept as written, braces included.
        /// </summary>
        public EGtCalDataLdapAuthentificationError(string AStr, params object[] args) : base(AStr, args) { }
    }

    internal class EGtCalDataLdapMissingAttribute : EGtCalDataLdapAuthentificationError
    {
        /// <summary>
        /// {0} receives the attribute name. For example, "mail" gives "Could not find Ldap mail
        /// Attribute".
        /// </summary>
        private static readonly String ERROR_MESSAGE_FORMAT = "Could not find Ldap {0} Attribute";
        /// <summary>
        /// Does not override ErrCode, so a missing attribute reports 3038, the same code as its
        /// LDAP parent.
        /// </summary>
        public EGtCalDataLdapMissingAttribute(string attributeName) : base(ERROR_MESSAGE_FORMAT, attributeName) { }

    }


    #endregion

    #region EGtCliData
    /// <summary>
    /// Abstract, so only subclasses are thrown. Every subclass shown overrides ErrCode, so 4000 is
    /// returned only by a subclass that does not.
    /// </summary>
    internal abstract class EGtCliData : EGtException {
        /// <summary>
        /// Keeps the default Exception message.
        /// </summary>
        public EGtCliData() : base() { }
        /// <summary>
        /// Message is used as given, with no formatting.
        /// </summary>
        public EGtCliData(string AStr) : base(AStr) { }
        /// <summary>
        /// Formats only when args is non-empty; otherwise AStr is used verbatim.
        /// </summary>
        public EGtCliData(string AStr, params object[] args) : base(AStr, args) { }
        public override int ErrCode() { return GtErrors.ERR_CLASS_CLIDATA; }
    }
    #region Pivots
        /// <summary>
        /// Takes a ready-made message; it is not treated as a format string.
        /// </summary>
        internal class EGtCliDataPersoErrors : EGtCliData
        {
            public EGtCliDataPersoErrors(String AStr) : base(AStr) { }
            /// <summary>
            /// Client data codes run from 4001 to 4011.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_PERSOERRORS; }
        }
        /// <summary>
        /// The message is formatted from AStr and args when args is given.
        /// </summary>
        internal class EGtCliDataNoDateArrete : EGtCliData {
            public EGtCliDataNoDateArrete(string AStr, params object[] args) : base(AStr, args) { }
            /// <summary>
            /// Code 4002.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_NODATEARRETE; }
        }
        internal class EGtCliDataInvalidArrete : EGtCliData
        {
            public EGtCliDataInvalidArrete(string AStr, params object[] args) : base(AStr, args) { }
            /// <summary>
            /// Code 4003.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_INVALIDARRETE; }
        }
        internal class EGtCliDataCantFindTable : EGtCliData
        {
            /// <summary>
            /// The table name fills {0}. For example, "T1" gives "Cannot find table T1".
            /// </summary>
            public EGtCliDataCantFindTable(String ATable) : base("Cannot find table {0}", ATable) { }
            /// <summary>
            /// Code 4004.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_CANTFINDTABLE; }
        }
        internal class EGtCliDataNoFieldInTable : EGtCliData
        {
            public EGtCliDataNoFieldInTable(string AStr, params object[] args) : base(AStr, args) { }
            /// <summary>
            /// Code 4005.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_NOFIELDINTABLE; }
        }
        internal class EGtCliDataCannotConvert : EGtCliData
        {
            /// <summary>
            /// Three constructors allow no message, a plain message or a formatted one.
            /// </summary>
            public EGtCliDataCannotConvert() : base() { }
            public EGtCliDataCannotConvert(string AStr) : base(AStr) { }
            public EGtCliDataCannotConvert(string AStr, params object[] args) : base(AStr, args) { }
            /// <summary>
            /// Code 4006.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_CANNOTCONVERT; }
        }
        internal class EGtCliDataWrongRefAffPrimaryKey : EGtCliData 
        {
            public EGtCliDataWrongRefAffPrimaryKey() : base() { }
            public EGtCliDataWrongRefAffPrimaryKey(string AStr) : base(AStr) { }
            public EGtCliDataWrongRefAffPrimaryKey(string AStr, params object[] args) : base(AStr, args) { }
            /// <summary>
            /// Code 4007.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_WRONGRELAFFPRIMARYKEY; }
        }
        internal class EGtCliDataCannotContainCR : EGtCliData {
            public EGtCliDataCannotContainCR() : base() { }
            public EGtCliDataCannotContainCR(string AStr) : base(AStr) { }
            public EGtCliDataCannotContainCR(string AStr, params object[] args) : base(AStr, args) { }
            /// <summary>
            /// Code 4008.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_CANNOTCONTAINSCR; }
        }
        internal class EGtCliDataPivotsAxesContainsNull : EGtCliData {
            public EGtCliDataPivotsAxesContainsNull() : base() { }
            public EGtCliDataPivotsAxesContainsNull(string AStr) : base(AStr) { }
            public EGtCliDataPivotsAxesContainsNull(string AStr, params object[] args) : base(AStr, args) { }
            /// <summary>
            /// Code 4009.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_PIVOTAXESCONTAINSNULL; }
        }
        #endregion
        /// <summary>
        /// Declared after the region marker that closes Pivots, but it still derives from
        /// EGtCliData and continues the code sequence.
        /// </summary>
        internal class EGtCliDataInvalidEMailFromCA : EGtCliData {
            public EGtCliDataInvalidEMailFromCA(string AStr) : base(AStr) { }
            /// <summary>
            /// Code 4010.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_INVALIDEMAIL_FROM_CA; }
        }
        internal class EGtCliDataInvalidEMail : EGtCliData {
            /// <summary>
            /// The message is used as given.
            /// </summary>
            public EGtCliDataInvalidEMail(string AStr) : base(AStr) { }
            /// <summary>
            /// Code 4011, the last one in the client data group.
            /// </summary>
            public override int ErrCode() { return GtErrors.ERR_CLIDATA_INVALIDEMAIL; }
        }
    #endregion

    #region EGtService
    /// <summary>
    /// Generic windows service exceptions
    /// </summary>
    public abstract class EGtService : EGtException {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AStr">message</param>
        public EGtService(string AStr) : base(AStr) { }

        /// <summary>
        /// Returns the GT error code (5000)
        /// </summary>
        /// <returns>5000</returns>
        public override int ErrCode() { return GtErrors.ERR_CLASS_SERVICE; }
    }

    /// <summary>
    /// Windows service exception : service error
    /// </summary>
    public class EGtServiceError : EGtException {
        /// <summary>
        /// Message constructor
        /// </summary>
        /// <param name="AStr">message</param>
        public EGtServiceError(string AStr) : base(AStr) { }

        /// <summary>
        /// Returns the GT error code (5001)
        /// </summary>
        /// <returns>5001</returns>
        public override int ErrCode() { return GtErrors.ERR_SERVICE_ERROR; }
    }
    #endregion

    #region Client Database
    /// <summary>
    /// Client database exception
    /// </summary>
    internal class ECliDBException : EGtException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ECliDBException() : base() { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public ECliDBException(string AStr) : base(AStr) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public ECliDBException(string AStr, params object[] args) : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (6000)
        /// </summary>
        /// <returns>6000</returns>
        public override int ErrCode() {
            // Base code of the client database group. ECliDBSQL uses 6001.
            return GtErrors.ERR_CLASS_CLIDB;
        }
    }

    /// <summary>
    /// GT database exception : SQL exception
    /// </summary>
    internal class ECliDBSQL : ECliDBException {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public ECliDBSQL(string AStr) : base(AStr) { }

        /// <summary>
        /// Message constructor with SQL statement
        /// </summary>
        /// <param name="AStr">exception message</param>
        /// <param name="ASQL">SQL statement</param>
        public ECliDBSQL(string AStr, string ASQL)
            : base("{0}\r\n{1}", AStr, ASQL) { }

        /// <summary>
        /// Returns the GT error code (6001)
        /// </summary>
        /// <returns>6001</returns>
        public override int ErrCode() { return GtErrors.ERR_CLIDB_SQLERROR; }
    }

    #endregion

    #region EGtAction
    /// <summary>
    /// Generic GT action exceptions
    /// </summary>
    internal class EGtAction : EGtException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtAction() : base() { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtAction(string AStr) : base(AStr) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtAction(string AStr, params object[] args) : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (7000)
        /// </summary>
        /// <returns>7000</returns>
        public override int ErrCode() {
            // Base code of the action group. Specific action errors use 7001 to 7009 and are not
            // declared in numeric order.
            return GtErrors.ERR_CLASS_ACTION;
        }
    }

    /// <summary>
    /// Action exception : action not executable
    /// </summary>
    internal class EGtActionNonExecutable : EGtAction {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public EGtActionNonExecutable() : base() { }

        /// <summary>
        /// Returns the GT error code (7008)
        /// </summary>
        /// <returns>7008</returns>
        public override int ErrCode() { return GtErrors.ERR_ACT_NONEXECUTABLE; }
    }

    /// <summary>
    /// Action exception : Action not configured
    /// </summary>
    internal class EGtActionInvalidConfig : EGtAction {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtActionInvalidConfig(string AStr) : base(AStr) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtActionInvalidConfig(string AStr, params object[] args) : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (7001)
        /// </summary>
        /// <returns>7001</returns>
        public override int ErrCode() {
            // Code 7001. The plain and formatted constructors both report this code.
            return GtErrors.ERR_ACT_INVALIDCONFIG;
        }
    }

    /// <summary>
    /// Action exception : two different KV axes for the same action
    /// </summary>
    internal class EGtActionDifferentKVAxes : EGtAction {
        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtActionDifferentKVAxes(string AStr, params object[] args)
            : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (7002)
        /// </summary>
        /// <returns>7002</returns>
        public override int ErrCode() { return GtErrors.ERR_ACT_DIFFERENTKVAXES; }
    }

    /// <summary>
    /// Action exception : two different visualization axes for the same action
    /// </summary>
    internal class EGtActionDifferentVisualizationAxes : EGtAction {
        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtActionDifferentVisualizationAxes(string AStr, params object[] args)
            : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (7005)
        /// </summary>
        /// <returns>7005</returns>
        public override int ErrCode() { return GtErrors.ERR_ACT_DIFFERENTVISUALIZATION_AXES; }
    }

    /// <summary>
    /// Action exception : different address validation for the same action. Cannot create geocoded files
    /// </summary>
    internal class EGtActionDifferentUseAddrValidation : EGtAction {
        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtActionDifferentUseAddrValidation(string AStr, params object[] args)
            : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (7003)
        /// </summary>
        /// <returns>7003</returns>
        public override int ErrCode() { return GtErrors.ERR_ACT_DIFFERENTUSEADDRVALIDATION; }
    }

    /// <summary>
    /// Action exception : cannot set the axis value in an export
    /// </summary>
    internal class EGtActionCannotConvertRootAxisValue : EGtAction {
        /// <summary>
        /// Test constructor with message format and values
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message values</param>
        public EGtActionCannotConvertRootAxisValue(string AStr, params object[] args)
            : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (7004)
        /// </summary>
        /// <returns>7004</returns>
        public override int ErrCode() { return GtErrors.ERR_ACT_CANNOTCONVERT_ROOTAXISVALUE; }
    }

    /// <summary>
    /// Action exception : Duplicate file names generated
    /// </summary>
    internal class EGtActionDuplicateFileNamesGenerated : EGtAction {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtActionDuplicateFileNamesGenerated(string AStr) : base(AStr) { }

        /// <summary>
        /// Returns the GT error code (7006)
        /// </summary>
        /// <returns>7006</returns>
        public override int ErrCode() {
            // Code 7006. The message is taken as given, not formatted.
            return GtErrors.ERR_ACT_DUPLICATE_FILENAMES_GENERATED;
        }
    }

    /// <summary>
    /// Action exception : different synchro action for the same action
    /// </summary>
    internal class EGtActionDifferentSyncAction : EGtAction {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtActionDifferentSyncAction(string AStr) : base(AStr) { }
        
        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtActionDifferentSyncAction(string AStr, params object[] args) : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (7007)
        /// </summary>
        /// <returns>7007</returns>
        public override int ErrCode() {
            // Code 7007.
            return GtErrors.ERR_ACT_DIFFERENT_SYNC_ACTION;
        }
    }

    /// <summary>
    /// Action exception : action partially executed
    /// </summary>
    internal class EGtActionPartialyExecuted : EGtAction {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtActionPartialyExecuted(string AStr) : base(AStr) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtActionPartialyExecuted(string AStr, params object[] args) : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (7009)
        /// </summary>
        /// <returns>7009</returns>
        public override int ErrCode() {
            // Code 7009, the highest in the action group. 7008 belongs to EGtActionNonExecutable
            // above.
            return GtErrors.ERR_ACT_PARTIALY_EXECUTED;
        }
    }
    #endregion

    #region EGtCommand
    /// <summary>
    /// Generic command exceptions '
    /// </summary>
	public class EGtCommand : EGtException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtCommand()
            : base() {
        }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
		public EGtCommand(string AStr)
			: base(AStr) {
		}

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtCommand(string AStr, params object[] args) : base(AStr, args) { }

        /// <summary>
        /// Returns the GT error code (10000)
        /// </summary>
        /// <returns>10000</returns>
		public override int ErrCode()
		{
			// Base code of the command group. Command codes 10001 to 10015 are declared out of
			// numeric order.
			return GtErrors.ERR_CLASS_CMD;
		}
	}

    /// <summary>
    /// Command exception : invalid command
    /// </summary>
    internal class EGtCommandUkn : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10001)
        /// </summary>
        /// <returns>10001</returns>
        public override int ErrCode() {
            // The int constructor puts the command number in the message. For example, 42 gives
            // "Unknown command n°: 42."
            return GtErrors.ERR_CMD_UNKNOWN;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtCommandUkn() : base() { }

        /// <summary>
        /// Message constructor with invalid command number
        /// </summary>
        /// <param name="iCmd">command number</param>
        public EGtCommandUkn(int iCmd)
            : base("Unknown command n°: {0}.", iCmd) { }
    }

    /// <summary>
    /// Command exception : insufficient rights
    /// </summary>
    internal class EGtCommandInsufficientRights : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10008)
        /// </summary>
        /// <returns>10008</returns>
        public override int ErrCode() {
            // Code 10008. The default constructor gives "Insufficient rights".
            return GtErrors.ERR_CMD_INSUFFICIENTRIGHTS;
        }

        /// <summary>
        /// Message constructor
        /// </summary>
        public EGtCommandInsufficientRights() :
            base("Insufficient rights") { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtCommandInsufficientRights(string AStr, params object[] args)
            : base(AStr, args) { }
    }
    /// <summary>
    /// Command exception : insufficient rights for modele license
    /// </summary>
    internal class EGtCommandInsufficientModeleLic : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10013)
        /// </summary>
        /// <returns>10013</returns>
        public override int ErrCode() {
            // Code 10013, for the modele licence.
            return 10013;
        }

        /// <summary>
        /// Message constructor
        /// </summary>
        public EGtCommandInsufficientModeleLic() :
            base("Insufficient modele license") { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtCommandInsufficientModeleLic(string AStr, params object[] args)
            : base(AStr, args) { }
    }
    /// <summary>
    /// Command exception : insufficient rights for Users license
    /// </summary>
    public class EGtCommandInsufficientUsersLic : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10014)
        /// </summary>
        /// <returns>10014</returns>
        public override int ErrCode() {
            // Code 10014, for the users licence. This class is public, unlike most command errors.
            return 10014;
        }

        /// <summary>
        /// Message constructor
        /// </summary>
        public EGtCommandInsufficientUsersLic() :
            base("Insufficient users license") { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtCommandInsufficientUsersLic(string AStr, params object[] args)
            : base(AStr, args) { }
    }
    /// <summary>
    /// Command exception : insufficient rights for Automation license
    /// </summary>
    public class EGtCommandRequireAutomationLicense : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10015)
        /// </summary>
        /// <returns>10015</returns>
        public override int ErrCode() {
            // Code 10015, for the automation licence.
            return 10015;
        }

        /// <summary>
        /// Message constructor
        /// </summary>
        public EGtCommandRequireAutomationLicense() :
            base("Insufficient license : require the automation license") { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtCommandRequireAutomationLicense(string AStr, params object[] args)
            : base(AStr, args) { }
    }

    /// <summary>
    /// Command exception : insufficient rights
    /// </summary>
    internal class EGtCommandNotAllItemsRights : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10009)
        /// </summary>
        /// <returns>10009</returns>
        public override int ErrCode() {
            // Code 10009. The message is taken as given.
            return GtErrors.ERR_CMD_NOTALLITEMSRIGHTS;
        }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtCommandNotAllItemsRights(string AStr) : base(AStr) { }
    }

    /// <summary>
    /// Command exception : GTDB connexion failed
    /// </summary>
    internal class EGtCalDBConnection : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10006)
        /// </summary>
        /// <returns>10006</returns>
        public override int ErrCode() { return GtErrors.ERR_CMD_CALDBDOWN; }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public EGtCalDBConnection(String AMessage) :
            base("Connection to GTServer database failed: " + AMessage) { }
    }


    /// <summary>
    /// Command exception : Client DB connexion failed
    /// </summary>
    internal class EGtCliDBConnection : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10007)
        /// </summary>
        /// <returns>10007</returns>
        public override int ErrCode() { return GtErrors.ERR_CMD_CLIDBDOWN; }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public EGtCliDBConnection(String AMessage) :
            base("Connection to Client database failed: " + AMessage) { }
    }

    /// <summary>
    /// Command exception : invalid protocol version
    /// </summary>
    internal class EGtInvalidProtocolVersion : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10002)
        /// </summary>
        /// <returns>10002</returns>
        public override int ErrCode() {
            // The version text fills {0} in the message.
            return GtErrors.ERR_CMD_INVALIDPROTOCOLVERSION;
        }

        /// <summary>
        /// Message constructor with protocol version
        /// </summary>
        /// <param name="AStr">protocol version</param>
        public EGtInvalidProtocolVersion(string AStr) : base("Invalid protocol version {0}", AStr) { }
    }

    /// <summary>
    /// Command exception : invalid GT database version
    /// </summary>
    internal class EGtInvalidGTDBVersion : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10010)
        /// </summary>
        /// <returns>10010</returns>
        public override int ErrCode()
        {
            // The database version text fills {0} in the message.
            return GtErrors.ERR_CMD_INVALIDDBVERSION;
        }

        /// <summary>
        /// Message constructor with database version
        /// </summary>
        /// <param name="AStr">database version</param>
        public EGtInvalidGTDBVersion(string AStr) : base("Invalid GT database version {0}", AStr) { }
    }

    /// <summary>
    /// Command exception : incorrect GT server GUID
    /// </summary>
    internal class EGtInvalidRepoGUID : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10011)
        /// </summary>
        /// <returns>10011</returns>
        public override int ErrCode()
        {
            // The message holds both the requested repository and the current one, in that order.
            return GtErrors.ERR_CMD_INVALIDREPOGUID;
        }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AGuid">Request GDBID</param>
        /// <param name="ACurrent">Current repository GUID</param>
        public EGtInvalidRepoGUID(string AGuid, string ACurrent) 
            : base("Invalid GT repository {0}, current is {1}", AGuid, ACurrent) { }
    }

    /// <summary>
    /// Command exception : invalid GT server polling request
    /// </summary>
    internal class EGtPollingRequestRejected : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10012)
        /// </summary>
        /// <returns>10012</returns>
        public override int ErrCode()
        {
            // Code 10012. The message is taken as given.
            return GtErrors.ERR_CMD_POLLINGREQUESTREJECTED;
        }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
        public EGtPollingRequestRejected(string AStr) : base(AStr) { }
    }

    /// <summary>
    /// Command exception : invalid command params
    /// </summary>
    internal class EGtInvalidParams : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10005)
        /// </summary>
        /// <returns>10005</returns>
        public override int ErrCode() {
            // Code 10005. The default constructor supplies "Invalid command params".
            return GtErrors.ERR_CMD_INVALIDPARAMS;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtInvalidParams() : base("Invalid command params") { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AStr">exception message</param>
		public EGtInvalidParams(string AStr) : base(AStr) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AStr">message format</param>
        /// <param name="args">message parameters</param>
        public EGtInvalidParams(string AStr, params object[] args) : base(AStr, args) { }
	}

    /// <summary>
    /// Command exception : invalid session
    /// </summary>
	internal class EGtInvalidSession : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10003)
        /// </summary>
        /// <returns>10003</returns>
		public override int ErrCode() {
			// The long constructor puts the session identifier in the message. For example, 7
			// gives "Session 7 invalid".
			return GtErrors.ERR_CMD_INVALIDSESSION;
		}

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AString">exception message</param>
        public EGtInvalidSession(string AString) : base(AString) { }

        /// <summary>
        /// Message constructor with session identifier
        /// </summary>
        /// <param name="ASessionId">session identifier</param>
        public EGtInvalidSession(long ASessionId) :
            base("Session {0} invalid", ASessionId) { }
	}

    /// <summary>
    /// Command exception : session expired
    /// </summary>
    internal class EGtSessionTimeout : EGtCommand {
        /// <summary>
        /// Returns the GT error code (10004)
        /// </summary>
        /// <returns>10004</returns>
        public override int ErrCode() {
            // The session identifier is taken as a string here, unlike EGtInvalidSession, which
            // takes a long.
            return GtErrors.ERR_CMD_SESSIONTIMEOUT;
        }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="ASessionId">session identifier</param>
        public EGtSessionTimeout(string ASessionId)
            : base("Session {0}: timeout", ASessionId) { }
    }

    /// <summary>
    /// Command exception : missing user profile field in token authentication
    /// </summary>
    internal class EGtTokenAuthMissingUserProfileField : EGtCommand
    {
        /// <summary>
        /// Returns the GT error code (3039)
        /// </summary>
        /// <returns>3039</returns>
        public override int ErrCode()
        {
            // Returns 3039, a stored-data code, even though the class derives from EGtCommand. A
            // caller that groups by code range sees it with the 3000 errors, while a type check
            // sees a command error.
            return GtErrors.ERR_CALDATA_TOKEN_AUTHENTIFICATION_ERROR_MISSING_FIELD;
        }

        /// <summary>
        /// Missing field constructor
        /// </summary>
        /// <param name="field">missing field name</param>
        public EGtTokenAuthMissingUserProfileField(string field) : base("Invalid User profile exepect a field named \"{0}\"", field) { }


    }

    #endregion

    #region Excel exceptions
    /// <summary>
    /// Exception related to Excel manipulation
    /// </summary>
    internal class EGtXlsException : EGtException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtXlsException() : base() { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AMessage">exception message</param>
        public EGtXlsException(string AMessage) : base(AMessage) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AMessage">message format</param>
        /// <param name="Args">message parameters</param>
        public EGtXlsException(string AMessage, params object[] Args) : 
            base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error code (8000)
        /// </summary>
        /// <returns>8000</returns>
        public override int ErrCode() {
            // Base code of the spreadsheet group. Specific spreadsheet errors use 8001 to 8012.
            return GtErrors.ERR_CLASS_XLS;
        }
    } 

    /// <summary>
    /// Exception thrown when something went wrong when interacting with the excel binary
    /// </summary>
    internal class EGtXlsExcelException : EGtXlsException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtXlsExcelException() : base() { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AMessage">exception message</param>
        public EGtXlsExcelException(string AMessage) : base(AMessage) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AMessage">message format</param>
        /// <param name="Args">message parameters</param>
        public EGtXlsExcelException(string AMessage, params object[] Args) : 
            base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error code (8001)
        /// </summary>
        /// <returns>8001</returns>
        public override int ErrCode() {
            // Parent of the save, open, data and PDF export errors, which report 8009 to 8012. A
            // catch on this type also receives those four.
            return GtErrors.ERR_XLS_EXCEL;
        }
    } 

    /// <summary>
    /// Excel workbook open error.
    /// An exception was thrown by excel while attempting to open a workbook (file likely not present or read protected)
    /// </summary>
    internal class EGtXlsOpenTooLongException : EGtXlsException {
        /// <summary>
        /// Exception message constructor
        /// </summary>
        public EGtXlsOpenTooLongException(string AMessage) : base(AMessage) { }

        /// <summary>
        /// Returns the GT error code (8002)
        /// </summary>
        /// <returns>8002</returns>
        public override int ErrCode() {
            // Code 8002.
            return GtErrors.ERR_XLS_OPENTOOLONG;
        }
    }


    /// <summary>
    /// Excel formula too long.
    /// An error occurred while inserting or modifying a value in a cell in excel
    /// </summary>
    internal class EGtXlsFormulaTooLong : EGtXlsException {
        /// <summary>
        /// Message format with params constructor
        /// </summary>
        public EGtXlsFormulaTooLong(string AMessage, params object[] Args)
            : base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error code (8003)
        /// </summary>
        /// <returns>8003</returns>
        public override int ErrCode() {
            // Code 8003. The message is formatted when Args is given.
            return GtErrors.ERR_XLS_FORMULATOOLONG;
        }
    }

    /// <summary>
    /// Excel file not compatible with current excel version installed on the pc
    /// </summary>
    internal class EGtXlsWrongExcelVersionFor : EGtXlsException {
        /// <summary>
        /// Message format with params constructor
        /// </summary>
        public EGtXlsWrongExcelVersionFor(string AMessage, params object[] Args)
            : base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error code (8004)
        /// </summary>
        /// <returns>8004</returns>
        public override int ErrCode() {
            // Code 8004.
            return GtErrors.ERR_XLS_WRONGEXCELVERSIONFOR;
        }
    }


    /// <summary>
    /// Exception : Too many rows or columns, excel does not accepts it 
    /// </summary>
    internal class EGtXlsTooManyRowsOrCols : EGtXlsException {
        /// <summary>
        /// Message format with params constructor
        /// </summary>
        public EGtXlsTooManyRowsOrCols(string AMessage, params object[] Args)
            : base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error (8005)
        /// </summary>
        /// <returns>8005</returns>
        public override int ErrCode() {
            // Code 8005.
            return GtErrors.ERR_XLS_TOOMANYROWSORCOLS;
        }
    }

    /// <summary>
    /// Exception : Sheet with the specified name already exists
    /// </summary>
    internal class EGtXlsDuplicateSheetName : EGtXlsException {
        /// <summary>
        /// Message format with params constructor
        /// </summary>
        public EGtXlsDuplicateSheetName(string AMessage, params object[] Args) : 
            base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error (8006)
        /// </summary>
        /// <returns>8006</returns>
        public override int ErrCode() {
            // Code 8006.
            return GtErrors.ERR_XLS_DUPLICATESHEETNAME;
        }
    }

    /// <summary>
    /// Excel Exception : No PDF export available. 
    /// The export error is usually due to an other excel application being in other thread.
    /// </summary>
    internal class EGtXlsNoPDFAvailable : EGtXlsException {
        /// <summary>
        /// Message format with params constructor
        /// </summary>
        public EGtXlsNoPDFAvailable(string AMessage, params object[] Args) :
            base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error (8007)
        /// </summary>
        /// <returns>8007</returns>
        public override int ErrCode() {
            // Code 8007.
            return GtErrors.ERR_XLS_NOPDFAVAILABLE;
        }
    }

    /// <summary>
    /// Error parsing an excel file to CalDBTCross.
    /// Caused by an not expected value in a cell of a column of an excel file.
    /// </summary>
    internal class EGtErrXlsInvalidDateTime : EGtXlsException {
        /// <summary>
        /// Message format with params constructor
        /// </summary>
        public EGtErrXlsInvalidDateTime(string AMessage, params object[] Args) :
            base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error (8008)
        /// </summary>
        /// <returns>8008</returns>
        public override int ErrCode() {
            // Code 8008. Derives from EGtXlsException directly, not from EGtXlsExcelException.
            return GtErrors.ERR_XLS_INVALIDDATETIME;
        }
    }

    /// <summary>
    /// Error occurring when attempting to save an excel workbook
    /// </summary>
    internal class EGtXlsSaveWorkbook : EGtXlsExcelException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtXlsSaveWorkbook() : base() { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AMessage">exception message</param>
        public EGtXlsSaveWorkbook(string AMessage) : base(AMessage) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AMessage">message format</param>
        /// <param name="Args">message parameters</param>
        public EGtXlsSaveWorkbook(string AMessage, params object[] Args) : 
            base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error code (8011)
        /// </summary>
        /// <returns>8011</returns>
        public override int ErrCode() {
            // Code 8011, declared before 8009 and 8010.
            return GtErrors.ERR_XLS_SAVE_WORKBOOK;
        }
    } 



    /// <summary>
    /// Error occurring when attempting to open an excel workbook
    /// </summary>
    internal class EGtXlsOpenWorkbook : EGtXlsExcelException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtXlsOpenWorkbook() : base() { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AMessage">exception message</param>
        public EGtXlsOpenWorkbook(string AMessage) : base(AMessage) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AMessage">message format</param>
        /// <param name="Args">message parameters</param>
        public EGtXlsOpenWorkbook(string AMessage, params object[] Args) :
            base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error code (8009)
        /// </summary>
        /// <returns>8009</returns>
        public override int ErrCode() {
            // Code 8009.
            return GtErrors.ERR_XLS_OPEN_WORKBOOK;
        }
    }

    /// <summary>
    /// Error occurring when attempting to retrieve data from an excel file
    /// </summary>
    internal class EGtXlsData : EGtXlsExcelException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtXlsData() : base() { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AMessage">exception message</param>
        public EGtXlsData(string AMessage) : base(AMessage) { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AMessage">message format</param>
        /// <param name="Args">message parameters</param>
        public EGtXlsData(string AMessage, params object[] Args) :
            base(AMessage, Args) { }

        /// <summary>
        /// Returns the GT error code (8010)
        /// </summary>
        /// <returns>8010</returns>
        public override int ErrCode() {
            // Code 8010.
            return GtErrors.ERR_XLS_DATA;
        }
    }

    /// <summary>
    /// Error occurring when attempting to convert an excel to PDF. 
    /// </summary>
    internal class EGtXlsPDFExport : EGtXlsExcelException {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtXlsPDFExport() : base() { }

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="msg">exception message</param>
        public EGtXlsPDFExport(string msg) : base(msg) { }

        /// <summary>
        /// Exception message constructor with arguments
        /// </summary>
        /// <param name="msgFormat">message format</param>
        /// <param name="args">message parameters</param>
        public EGtXlsPDFExport(string msgFormat, params object[] args) 
            : base(msgFormat, args) { }

        /// <summary>
        /// Returns the GT error code (8012)
        /// </summary>
        /// <returns>8012</returns>
        public override int ErrCode() {
            // Code 8012, the highest in the spreadsheet group.
            return GtErrors.ERR_XLS_PDF_EXPORT;
        }
    } 
    #endregion

    #region EGtImage
    /// <summary>
    /// Image exceeds max size exception
    /// </summary>
    internal class EGtImageExceedsMaxSizeException : EGtException
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public EGtImageExceedsMaxSizeException(): base()
        {}

        /// <summary>
        /// Exception message constructor
        /// </summary>
        /// <param name="AMessage">Exception message</param>
        public EGtImageExceedsMaxSizeException(String AMessage) : base(AMessage)
        { }

        /// <summary>
        /// Message format with params constructor
        /// </summary>
        /// <param name="AMessage">message format</param>
        /// <param name="Args">message parameters</param>
        public EGtImageExceedsMaxSizeException(string AMessage, params object[] Args) :
            base(AMessage, Args)
        { }

        /// <summary>
        /// Returns the GT error code (9001)
        /// </summary>
        /// <returns>9001</returns>
        public override int ErrCode() {
            // The only image error, code 9001. 9000 is not used by any base class here.
            return GtErrors.ERR_CLASS_IMAGE_SIZE;
        }

    }
    #endregion
}
