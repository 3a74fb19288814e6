namespace Brarora {
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class WiFoStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal WiFoStrings() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Brarora.WiFoStrings", typeof(WiFoStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string strAbout {
            get {
                return ResourceManager.GetString("strAbout", resourceCulture);
            }
        }
        
        internal static string strAboutLicValPerm {
            get {
                return ResourceManager.GetString("strAboutLicValPerm", resourceCulture);
            }
        }
        
        internal static string strAboutLicValUntil {
            get {
                return ResourceManager.GetString("strAboutLicValUntil", resourceCulture);
            }
        }
        
        internal static string strAdmin {
            get {
                return ResourceManager.GetString("strAdmin", resourceCulture);
            }
        }
        
        internal static string strAllInt {
            get {
                return ResourceManager.GetString("strAllInt", resourceCulture);
            }
        }
        
        internal static string strAllIntV4 {
            get {
                return ResourceManager.GetString("strAllIntV4", resourceCulture);
            }
        }
        
        internal static string strAllIntV6 {
            get {
                return ResourceManager.GetString("strAllIntV6", resourceCulture);
            }
        }
        
        internal static string strAuthCertInstalled {
            get {
                return ResourceManager.GetString("strAuthCertInstalled", resourceCulture);
            }
        }
        
        internal static string strAuthCertKO {
            get {
                return ResourceManager.GetString("strAuthCertKO", resourceCulture);
            }
        }
        
        internal static string strBaseConKO {
            get {
                return ResourceManager.GetString("strBaseConKO", resourceCulture);
            }
        }
        
        internal static string strBaseInited {
            get {
                return ResourceManager.GetString("strBaseInited", resourceCulture);
            }
        }
        
        internal static string strCancel {
            get {
                return ResourceManager.GetString("strCancel", resourceCulture);
            }
        }
        
        internal static string strCert0 {
            get {
                return ResourceManager.GetString("strCert0", resourceCulture);
            }
        }
        
        internal static string strCert1 {
            get {
                return ResourceManager.GetString("strCert1", resourceCulture);
            }
        }
        
        internal static string strCert1A {
            get {
                return ResourceManager.GetString("strCert1A", resourceCulture);
            }
        }
        
        internal static string strCert1B {
            get {
                return ResourceManager.GetString("strCert1B", resourceCulture);
            }
        }
        
        internal static string strCert1C {
            get {
                return ResourceManager.GetString("strCert1C", resourceCulture);
            }
        }
        
        internal static string strCert1D {
            get {
                return ResourceManager.GetString("strCert1D", resourceCulture);
            }
        }
        
        internal static string strCert2 {
            get {
                return ResourceManager.GetString("strCert2", resourceCulture);
            }
        }
        
        internal static string strCert2A {
            get {
                return ResourceManager.GetString("strCert2A", resourceCulture);
            }
        }
        
        internal static string strCert2B {
            get {
                return ResourceManager.GetString("strCert2B", resourceCulture);
            }
        }
        
        internal static string strCert2C {
            get {
                return ResourceManager.GetString("strCert2C", resourceCulture);
            }
        }
        
        internal static string strCert2D {
            get {
                return ResourceManager.GetString("strCert2D", resourceCulture);
            }
        }
        
        internal static string strCert3B {
            get {
                return ResourceManager.GetString("strCert3B", resourceCulture);
            }
        }
        
        internal static string strCert3D {
            get {
                return ResourceManager.GetString("strCert3D", resourceCulture);
            }
        }
        
        internal static string strCert4B {
            get {
                return ResourceManager.GetString("strCert4B", resourceCulture);
            }
        }
        
        internal static string strCert4D {
            get {
                return ResourceManager.GetString("strCert4D", resourceCulture);
            }
        }
        
        internal static string strCertChecked {
            get {
                return ResourceManager.GetString("strCertChecked", resourceCulture);
            }
        }
        
        internal static string strCertInstKO {
            get {
                return ResourceManager.GetString("strCertInstKO", resourceCulture);
            }
        }
        
        internal static string strCertInstKoCont {
            get {
                return ResourceManager.GetString("strCertInstKoCont", resourceCulture);
            }
        }
        
        internal static string strCertKO {
            get {
                return ResourceManager.GetString("strCertKO", resourceCulture);
            }
        }
        
        internal static string strCertLoadKO {
            get {
                return ResourceManager.GetString("strCertLoadKO", resourceCulture);
            }
        }
        
        internal static string strCertNeededToSSL {
            get {
                return ResourceManager.GetString("strCertNeededToSSL", resourceCulture);
            }
        }
        
        internal static string strCheckLatestKO {
            get {
                return ResourceManager.GetString("strCheckLatestKO", resourceCulture);
            }
        }
        
        internal static string strCLocalMach {
            get {
                return ResourceManager.GetString("strCLocalMach", resourceCulture);
            }
        }
        
        internal static string strCOk {
            get {
                return ResourceManager.GetString("strCOk", resourceCulture);
            }
        }
        
        internal static string strCOkNoRepo {
            get {
                return ResourceManager.GetString("strCOkNoRepo", resourceCulture);
            }
        }
        
        internal static string strCOkVerDelThenInit {
            get {
                return ResourceManager.GetString("strCOkVerDelThenInit", resourceCulture);
            }
        }
        
        internal static string strCOkVerDelThenInitOrUpg {
            get {
                return ResourceManager.GetString("strCOkVerDelThenInitOrUpg", resourceCulture);
            }
        }
        
        internal static string strCOkVerIs {
            get {
                return ResourceManager.GetString("strCOkVerIs", resourceCulture);
            }
        }
        
        internal static string strCompacted {
            get {
                return ResourceManager.GetString("strCompacted", resourceCulture);
            }
        }
        
        internal static string strCompactKO {
            get {
                return ResourceManager.GetString("strCompactKO", resourceCulture);
            }
        }
        
        internal static string strCompactKO2 {
            get {
                return ResourceManager.GetString("strCompactKO2", resourceCulture);
            }
        }
        
        internal static string strConfDelUser {
            get {
                return ResourceManager.GetString("strConfDelUser", resourceCulture);
            }
        }
        
        internal static string strConfUnlockUser {
            get {
                return ResourceManager.GetString("strConfUnlockUser", resourceCulture);
            }
        }
        
        internal static string strCreateUserKO {
            get {
                return ResourceManager.GetString("strCreateUserKO", resourceCulture);
            }
        }
        
        internal static string strCreInstKO {
            get {
                return ResourceManager.GetString("strCreInstKO", resourceCulture);
            }
        }
        
        internal static string strCreScript {
            get {
                return ResourceManager.GetString("strCreScript", resourceCulture);
            }
        }
        
        internal static string strDelConf {
            get {
                return ResourceManager.GetString("strDelConf", resourceCulture);
            }
        }
        
        internal static string strDelKO {
            get {
                return ResourceManager.GetString("strDelKO", resourceCulture);
            }
        }
        
        internal static string strDelKO2 {
            get {
                return ResourceManager.GetString("strDelKO2", resourceCulture);
            }
        }
        
        internal static string strDelScript {
            get {
                return ResourceManager.GetString("strDelScript", resourceCulture);
            }
        }
        
        internal static string strDelUserKO {
            get {
                return ResourceManager.GetString("strDelUserKO", resourceCulture);
            }
        }
        
        internal static string strDev {
            get {
                return ResourceManager.GetString("strDev", resourceCulture);
            }
        }
        
        internal static string strDoReinst {
            get {
                return ResourceManager.GetString("strDoReinst", resourceCulture);
            }
        }
        
        internal static string strDuplicateUserEmail {
            get {
                return ResourceManager.GetString("strDuplicateUserEmail", resourceCulture);
            }
        }
        
        internal static string strDuplicateUserLogin {
            get {
                return ResourceManager.GetString("strDuplicateUserLogin", resourceCulture);
            }
        }
        
        internal static string strEditUser {
            get {
                return ResourceManager.GetString("strEditUser", resourceCulture);
            }
        }
        
        internal static string strEmailAdd {
            get {
                return ResourceManager.GetString("strEmailAdd", resourceCulture);
            }
        }
        
        internal static string strError {
            get {
                return ResourceManager.GetString("strError", resourceCulture);
            }
        }
        
        internal static string strEventInstExist {
            get {
                return ResourceManager.GetString("strEventInstExist", resourceCulture);
            }
        }
        
        internal static string strGenerate {
            get {
                return ResourceManager.GetString("strGenerate", resourceCulture);
            }
        }
        
        internal static string strGtErrCmdInsufficientUseLicences {
            get {
                return ResourceManager.GetString("strGtErrCmdInsufficientUseLicences", resourceCulture);
            }
        }
        
        internal static string strGtErrPwdDictionary {
            get {
                return ResourceManager.GetString("strGtErrPwdDictionary", resourceCulture);
            }
        }
        
        internal static string strGtErrPwdLogin {
            get {
                return ResourceManager.GetString("strGtErrPwdLogin", resourceCulture);
            }
        }
        
        internal static string strGtErrPwdMinLifetime {
            get {
                return ResourceManager.GetString("strGtErrPwdMinLifetime", resourceCulture);
            }
        }
        
        internal static string strGtErrPwdPrevious {
            get {
                return ResourceManager.GetString("strGtErrPwdPrevious", resourceCulture);
            }
        }
        
        internal static string strGtErrPwdSyntax {
            get {
                return ResourceManager.GetString("strGtErrPwdSyntax", resourceCulture);
            }
        }
        
        internal static string strHasLatestVer {
            get {
                return ResourceManager.GetString("strHasLatestVer", resourceCulture);
            }
        }
        
        internal static string strInifile {
            get {
                return ResourceManager.GetString("strInifile", resourceCulture);
            }
        }
        
        internal static string strInitConf {
            get {
                return ResourceManager.GetString("strInitConf", resourceCulture);
            }
        }
        
        internal static string strInited {
            get {
                return ResourceManager.GetString("strInited", resourceCulture);
            }
        }
        
        internal static string strInitKO {
            get {
                return ResourceManager.GetString("strInitKO", resourceCulture);
            }
        }
        
        internal static string strInitKO2 {
            get {
                return ResourceManager.GetString("strInitKO2", resourceCulture);
            }
        }
        
        internal static string strInstDel {
            get {
                return ResourceManager.GetString("strInstDel", resourceCulture);
            }
        }
        
        internal static string strInstDelConf {
            get {
                return ResourceManager.GetString("strInstDelConf", resourceCulture);
            }
        }
        
        internal static string strInstDelKO {
            get {
                return ResourceManager.GetString("strInstDelKO", resourceCulture);
            }
        }
        
        internal static string strInstDelKO2 {
            get {
                return ResourceManager.GetString("strInstDelKO2", resourceCulture);
            }
        }
        
        internal static string strInstDet {
            get {
                return ResourceManager.GetString("strInstDet", resourceCulture);
            }
        }
        
        internal static string strInstExist {
            get {
                return ResourceManager.GetString("strInstExist", resourceCulture);
            }
        }
        
        internal static string strInstLoadKO {
            get {
                return ResourceManager.GetString("strInstLoadKO", resourceCulture);
            }
        }
        
        internal static string strInstModded {
            get {
                return ResourceManager.GetString("strInstModded", resourceCulture);
            }
        }
        
        internal static string strInstModed {
            get {
                return ResourceManager.GetString("strInstModed", resourceCulture);
            }
        }
        
        internal static string strInstModedSaveBefStart {
            get {
                return ResourceManager.GetString("strInstModedSaveBefStart", resourceCulture);
            }
        }
        
        internal static string strInstReload {
            get {
                return ResourceManager.GetString("strInstReload", resourceCulture);
            }
        }
        
        internal static string strInstSave {
            get {
                return ResourceManager.GetString("strInstSave", resourceCulture);
            }
        }
        
        internal static string strInstSellbl {
            get {
                return ResourceManager.GetString("strInstSellbl", resourceCulture);
            }
        }
        
        internal static string strInstServKO {
            get {
                return ResourceManager.GetString("strInstServKO", resourceCulture);
            }
        }
        
        internal static string strInstServKO2 {
            get {
                return ResourceManager.GetString("strInstServKO2", resourceCulture);
            }
        }
        
        internal static string strInvalLic {
            get {
                return ResourceManager.GetString("strInvalLic", resourceCulture);
            }
        }
        
        internal static string strLatestVer {
            get {
                return ResourceManager.GetString("strLatestVer", resourceCulture);
            }
        }
        
        internal static string strLicAlreadyInstalled {
            get {
                return ResourceManager.GetString("strLicAlreadyInstalled", resourceCulture);
            }
        }
        
        internal static string strLiccantinstall {
            get {
                return ResourceManager.GetString("strLiccantinstall", resourceCulture);
            }
        }
        
        internal static string strLicExcess {
            get {
                return ResourceManager.GetString("strLicExcess", resourceCulture);
            }
        }
        
        internal static string strLicExpiredOn {
            get {
                return ResourceManager.GetString("strLicExpiredOn", resourceCulture);
            }
        }
        
        internal static string strLicInstallKO {
            get {
                return ResourceManager.GetString("strLicInstallKO", resourceCulture);
            }
        }
        
        internal static string strLicInstAssignKO {
            get {
                return ResourceManager.GetString("strLicInstAssignKO", resourceCulture);
            }
        }
        
        internal static string strLicInstMustStopGTServer {
            get {
                return ResourceManager.GetString("strLicInstMustStopGTServer", resourceCulture);
            }
        }
        
        internal static string strLicInstNoWeb {
            get {
                return ResourceManager.GetString("strLicInstNoWeb", resourceCulture);
            }
        }
        
        internal static string strLicInstOn {
            get {
                return ResourceManager.GetString("strLicInstOn", resourceCulture);
            }
        }
        
        internal static string strLicInstUnAssignKO {
            get {
                return ResourceManager.GetString("strLicInstUnAssignKO", resourceCulture);
            }
        }
        
        internal static string strLicKey {
            get {
                return ResourceManager.GetString("strLicKey", resourceCulture);
            }
        }
        
        internal static string strLicManId {
            get {
                return ResourceManager.GetString("strLicManId", resourceCulture);
            }
        }
        
        internal static string strLicManIdlbl {
            get {
                return ResourceManager.GetString("strLicManIdlbl", resourceCulture);
            }
        }
        
        internal static string strLicManKey {
            get {
                return ResourceManager.GetString("strLicManKey", resourceCulture);
            }
        }
        
        internal static string strLicManKeylbl {
            get {
                return ResourceManager.GetString("strLicManKeylbl", resourceCulture);
            }
        }
        
        internal static string strLicNotFound {
            get {
                return ResourceManager.GetString("strLicNotFound", resourceCulture);
            }
        }
        
        internal static string strLicNotInstallable {
            get {
                return ResourceManager.GetString("strLicNotInstallable", resourceCulture);
            }
        }
        
        internal static string strLicUserWarn {
            get {
                return ResourceManager.GetString("strLicUserWarn", resourceCulture);
            }
        }
        
        internal static string strLicUserWarn2 {
            get {
                return ResourceManager.GetString("strLicUserWarn2", resourceCulture);
            }
        }
        
        internal static string strLicUserWarnInstCheckKO {
            get {
                return ResourceManager.GetString("strLicUserWarnInstCheckKO", resourceCulture);
            }
        }
        
        internal static string strLicUserWarnInstCheckKO2 {
            get {
                return ResourceManager.GetString("strLicUserWarnInstCheckKO2", resourceCulture);
            }
        }
        
        internal static string strLicValPerm {
            get {
                return ResourceManager.GetString("strLicValPerm", resourceCulture);
            }
        }
        
        internal static string strLicValUntil {
            get {
                return ResourceManager.GetString("strLicValUntil", resourceCulture);
            }
        }
        
        internal static string strListDatabaseKO {
            get {
                return ResourceManager.GetString("strListDatabaseKO", resourceCulture);
            }
        }
        
        internal static string strListuserInst {
            get {
                return ResourceManager.GetString("strListuserInst", resourceCulture);
            }
        }
        
        internal static string strListuserInstKO {
            get {
                return ResourceManager.GetString("strListuserInstKO", resourceCulture);
            }
        }
        
        internal static string strloadInstKO {
            get {
                return ResourceManager.GetString("strloadInstKO", resourceCulture);
            }
        }
        
        internal static string strLogin {
            get {
                return ResourceManager.GetString("strLogin", resourceCulture);
            }
        }
        
        internal static string strMailBox {
            get {
                return ResourceManager.GetString("strMailBox", resourceCulture);
            }
        }
        
        internal static string strMailClassKO {
            get {
                return ResourceManager.GetString("strMailClassKO", resourceCulture);
            }
        }
        
        internal static string strMailTestBody {
            get {
                return ResourceManager.GetString("strMailTestBody", resourceCulture);
            }
        }
        
        internal static string strMailtestKO {
            get {
                return ResourceManager.GetString("strMailtestKO", resourceCulture);
            }
        }
        
        internal static string strMailTestSubject {
            get {
                return ResourceManager.GetString("strMailTestSubject", resourceCulture);
            }
        }
        
        internal static string strMailTestSuccess {
            get {
                return ResourceManager.GetString("strMailTestSuccess", resourceCulture);
            }
        }
        
        internal static string strMailTypeKO {
            get {
                return ResourceManager.GetString("strMailTypeKO", resourceCulture);
            }
        }
        
        internal static string strManager {
            get {
                return ResourceManager.GetString("strManager", resourceCulture);
            }
        }
        
        internal static string strModUserKO {
            get {
                return ResourceManager.GetString("strModUserKO", resourceCulture);
            }
        }
        
        internal static string strMSBCaption {
            get {
                return ResourceManager.GetString("strMSBCaption", resourceCulture);
            }
        }
        
        internal static string strName {
            get {
                return ResourceManager.GetString("strName", resourceCulture);
            }
        }
        
        internal static string strNameNeeded {
            get {
                return ResourceManager.GetString("strNameNeeded", resourceCulture);
            }
        }
        
        internal static string strNewInst {
            get {
                return ResourceManager.GetString("strNewInst", resourceCulture);
            }
        }
        
        internal static string strNewUser {
            get {
                return ResourceManager.GetString("strNewUser", resourceCulture);
            }
        }
        
        internal static string strNext {
            get {
                return ResourceManager.GetString("strNext", resourceCulture);
            }
        }
        
        internal static string strNoLic {
            get {
                return ResourceManager.GetString("strNoLic", resourceCulture);
            }
        }
        
        internal static string strNoLicInst {
            get {
                return ResourceManager.GetString("strNoLicInst", resourceCulture);
            }
        }
        
        internal static string strNone {
            get {
                return ResourceManager.GetString("strNone", resourceCulture);
            }
        }
        
        internal static string strNotesKO {
            get {
                return ResourceManager.GetString("strNotesKO", resourceCulture);
            }
        }
        
        internal static string strNotesPath {
            get {
                return ResourceManager.GetString("strNotesPath", resourceCulture);
            }
        }
        
        internal static string strOne {
            get {
                return ResourceManager.GetString("strOne", resourceCulture);
            }
        }
        
        internal static string strORANoSchema {
            get {
                return ResourceManager.GetString("strORANoSchema", resourceCulture);
            }
        }
        
        internal static string strParamNotFull {
            get {
                return ResourceManager.GetString("strParamNotFull", resourceCulture);
            }
        }
        
        internal static string strPasswd {
            get {
                return ResourceManager.GetString("strPasswd", resourceCulture);
            }
        }
        
        internal static string strPCli {
            get {
                return ResourceManager.GetString("strPCli", resourceCulture);
            }
        }
        
        internal static string strPGen {
            get {
                return ResourceManager.GetString("strPGen", resourceCulture);
            }
        }
        
        internal static string strPGT {
            get {
                return ResourceManager.GetString("strPGT", resourceCulture);
            }
        }
        
        internal static string strPMail {
            get {
                return ResourceManager.GetString("strPMail", resourceCulture);
            }
        }
        
        internal static string strPort {
            get {
                return ResourceManager.GetString("strPort", resourceCulture);
            }
        }
        
        internal static string strProfile {
            get {
                return ResourceManager.GetString("strProfile", resourceCulture);
            }
        }
        
        internal static string strPSec {
            get {
                return ResourceManager.GetString("strPSec", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsButtonInst {
            get {
                return ResourceManager.GetString("strPwdConstraintsButtonInst", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsCheckboxInst {
            get {
                return ResourceManager.GetString("strPwdConstraintsCheckboxInst", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsError {
            get {
                return ResourceManager.GetString("strPwdConstraintsError", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsErrorCharacters {
            get {
                return ResourceManager.GetString("strPwdConstraintsErrorCharacters", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsErrorMajusRequired {
            get {
                return ResourceManager.GetString("strPwdConstraintsErrorMajusRequired", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsErrorMaxLen {
            get {
                return ResourceManager.GetString("strPwdConstraintsErrorMaxLen", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsErrorMinLen {
            get {
                return ResourceManager.GetString("strPwdConstraintsErrorMinLen", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsErrorMinusRequired {
            get {
                return ResourceManager.GetString("strPwdConstraintsErrorMinusRequired", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsErrorNumRequired {
            get {
                return ResourceManager.GetString("strPwdConstraintsErrorNumRequired", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsErrorPrefix {
            get {
                return ResourceManager.GetString("strPwdConstraintsErrorPrefix", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsErrorSymbolRequired {
            get {
                return ResourceManager.GetString("strPwdConstraintsErrorSymbolRequired", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsErrorSymbols {
            get {
                return ResourceManager.GetString("strPwdConstraintsErrorSymbols", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsInst {
            get {
                return ResourceManager.GetString("strPwdConstraintsInst", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsMajusRequired {
            get {
                return ResourceManager.GetString("strPwdConstraintsMajusRequired", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsMaxLen {
            get {
                return ResourceManager.GetString("strPwdConstraintsMaxLen", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsMinLen {
            get {
                return ResourceManager.GetString("strPwdConstraintsMinLen", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsMinusRequired {
            get {
                return ResourceManager.GetString("strPwdConstraintsMinusRequired", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsNumRequired {
            get {
                return ResourceManager.GetString("strPwdConstraintsNumRequired", resourceCulture);
            }
        }
        
        internal static string strPwdConstraintsSymbolRequired {
            get {
                return ResourceManager.GetString("strPwdConstraintsSymbolRequired", resourceCulture);
            }
        }
        
        internal static string strReplier {
            get {
                return ResourceManager.GetString("strReplier", resourceCulture);
            }
        }
        
        internal static string strRepoDeleted {
            get {
                return ResourceManager.GetString("strRepoDeleted", resourceCulture);
            }
        }
        
        internal static string strRepoDeletedKO {
            get {
                return ResourceManager.GetString("strRepoDeletedKO", resourceCulture);
            }
        }
        
        internal static string strRepoVerKO {
            get {
                return ResourceManager.GetString("strRepoVerKO", resourceCulture);
            }
        }
        
        internal static string strSaveInstConfKO {
            get {
                return ResourceManager.GetString("strSaveInstConfKO", resourceCulture);
            }
        }
        
        internal static string strSaveInstConfKO2 {
            get {
                return ResourceManager.GetString("strSaveInstConfKO2", resourceCulture);
            }
        }
        
        internal static string strSelCertFile {
            get {
                return ResourceManager.GetString("strSelCertFile", resourceCulture);
            }
        }
        
        internal static string strSelDirExe {
            get {
                return ResourceManager.GetString("strSelDirExe", resourceCulture);
            }
        }
        
        internal static string strSelDirlog {
            get {
                return ResourceManager.GetString("strSelDirlog", resourceCulture);
            }
        }
        
        internal static string strSelDirRestit {
            get {
                return ResourceManager.GetString("strSelDirRestit", resourceCulture);
            }
        }
        
        internal static string strSelDirTmp {
            get {
                return ResourceManager.GetString("strSelDirTmp", resourceCulture);
            }
        }
        
        internal static string strSelectInst {
            get {
                return ResourceManager.GetString("strSelectInst", resourceCulture);
            }
        }
        
        internal static string strSelPollConf {
            get {
                return ResourceManager.GetString("strSelPollConf", resourceCulture);
            }
        }
        
        internal static string strSelSendConf {
            get {
                return ResourceManager.GetString("strSelSendConf", resourceCulture);
            }
        }
        
        internal static string strServDesc {
            get {
                return ResourceManager.GetString("strServDesc", resourceCulture);
            }
        }
        
        internal static string strServInsted {
            get {
                return ResourceManager.GetString("strServInsted", resourceCulture);
            }
        }
        
        internal static string strServInsted1 {
            get {
                return ResourceManager.GetString("strServInsted1", resourceCulture);
            }
        }
        
        internal static string strServInsted2 {
            get {
                return ResourceManager.GetString("strServInsted2", resourceCulture);
            }
        }
        
        internal static string strServInsted3 {
            get {
                return ResourceManager.GetString("strServInsted3", resourceCulture);
            }
        }
        
        internal static string strServStartKO {
            get {
                return ResourceManager.GetString("strServStartKO", resourceCulture);
            }
        }
        
        internal static string strServStartKO2 {
            get {
                return ResourceManager.GetString("strServStartKO2", resourceCulture);
            }
        }
        
        internal static string strServStopKO {
            get {
                return ResourceManager.GetString("strServStopKO", resourceCulture);
            }
        }
        
        internal static string strServStopKO2 {
            get {
                return ResourceManager.GetString("strServStopKO2", resourceCulture);
            }
        }
        
        internal static string strServUninstConf {
            get {
                return ResourceManager.GetString("strServUninstConf", resourceCulture);
            }
        }
        
        internal static string strServUninsted {
            get {
                return ResourceManager.GetString("strServUninsted", resourceCulture);
            }
        }
        
        internal static string strServUninsted2 {
            get {
                return ResourceManager.GetString("strServUninsted2", resourceCulture);
            }
        }
        
        internal static string strServUninstKO {
            get {
                return ResourceManager.GetString("strServUninstKO", resourceCulture);
            }
        }
        
        internal static string strServUninstKO2 {
            get {
                return ResourceManager.GetString("strServUninstKO2", resourceCulture);
            }
        }
        
        internal static string strSessionExistForUser {
            get {
                return ResourceManager.GetString("strSessionExistForUser", resourceCulture);
            }
        }
        
        internal static string strSha1Over {
            get {
                return ResourceManager.GetString("strSha1Over", resourceCulture);
            }
        }
        
        internal static string strSrv {
            get {
                return ResourceManager.GetString("strSrv", resourceCulture);
            }
        }
        
        internal static string strSSL {
            get {
                return ResourceManager.GetString("strSSL", resourceCulture);
            }
        }
        
        internal static string strStartKO {
            get {
                return ResourceManager.GetString("strStartKO", resourceCulture);
            }
        }
        
        internal static string strStartKOExpire {
            get {
                return ResourceManager.GetString("strStartKOExpire", resourceCulture);
            }
        }
        
        internal static string strStopKO {
            get {
                return ResourceManager.GetString("strStopKO", resourceCulture);
            }
        }
        
        internal static string strStopKOExpire {
            get {
                return ResourceManager.GetString("strStopKOExpire", resourceCulture);
            }
        }
        
        internal static string strTest {
            get {
                return ResourceManager.GetString("strTest", resourceCulture);
            }
        }
        
        internal static string strTimeOut {
            get {
                return ResourceManager.GetString("strTimeOut", resourceCulture);
            }
        }
        
        internal static string strTotMem {
            get {
                return ResourceManager.GetString("strTotMem", resourceCulture);
            }
        }
        
        internal static string strType {
            get {
                return ResourceManager.GetString("strType", resourceCulture);
            }
        }
        
        internal static string strUpgConf {
            get {
                return ResourceManager.GetString("strUpgConf", resourceCulture);
            }
        }
        
        internal static string strUpged {
            get {
                return ResourceManager.GetString("strUpged", resourceCulture);
            }
        }
        
        internal static string strUpgKO {
            get {
                return ResourceManager.GetString("strUpgKO", resourceCulture);
            }
        }
        
        internal static string strUpgKO2 {
            get {
                return ResourceManager.GetString("strUpgKO2", resourceCulture);
            }
        }
        
        internal static string strUsedMem {
            get {
                return ResourceManager.GetString("strUsedMem", resourceCulture);
            }
        }
        
        internal static string strUser {
            get {
                return ResourceManager.GetString("strUser", resourceCulture);
            }
        }
        
        internal static string strUserRights {
            get {
                return ResourceManager.GetString("strUserRights", resourceCulture);
            }
        }
        
        internal static string strUserRightsKO {
            get {
                return ResourceManager.GetString("strUserRightsKO", resourceCulture);
            }
        }
        
        internal static string strUsersListKO {
            get {
                return ResourceManager.GetString("strUsersListKO", resourceCulture);
            }
        }
        
        internal static string strValidate {
            get {
                return ResourceManager.GetString("strValidate", resourceCulture);
            }
        }
        
        internal static string strValidator {
            get {
                return ResourceManager.GetString("strValidator", resourceCulture);
            }
        }
        
        internal static string strVim32KO {
            get {
                return ResourceManager.GetString("strVim32KO", resourceCulture);
            }
        }
        
        internal static string strVimPath {
            get {
                return ResourceManager.GetString("strVimPath", resourceCulture);
            }
        }
    }
}
