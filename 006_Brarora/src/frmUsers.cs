/*
 * Manages the user accounts of one instance in a grid. Load reads every user through the shared DB
 * into a DataTable and copies each row into the grid by column position, and DisplayUserCount
 * fetches per-privilege counts and shows them against the licence limits. Shown then warns when a
 * count is over its limit. Create, modify, delete and unlock each open a transaction on m_DB, call
 * the User class, commit, notify GtOnline through MigrationRequest, and then patch the grid in
 * place instead of reloading it. The count fields decide which privileges the user dialog may
 * offer, and they are re-read after create, modify and delete.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

using Soldebex.GT;
using Soldebex.GT.Database;

namespace Brarora
{
    public partial class frmUsers : Form
    {
        /// <summary>
        /// Raw result of the user list query, filled once in Load and read by column position
        /// through the IDX constants.
        /// </summary>
        private readonly DataTable dbUsers;
        /// <summary>
        /// Last cell the mouse entered. The double-click handler takes its row from here, not from
        /// its own event arguments.
        /// </summary>
        private DataGridViewCellEventArgs mouseLocation;

        // informations
        private readonly Instance m_Instance;
        /// <summary>
        /// Holds the per-privilege limits (nAdmin, nDev, nGest, nVal). These are compared with the
        /// counts for the status bar, the Shown warning and the privilege options offered in the
        /// user dialog.
        /// </summary>
        private readonly Licence  m_Licence;
        /// <summary>
        /// Chooses between the two sets of licence warning texts in frmUsers_Shown.
        /// </summary>
        private readonly bool     m_InstCheckOk;
        /// <summary>
        /// Connection shared by every operation on this form. It is disconnected when the form
        /// closes, so it must not be reused after that.
        /// </summary>
        private readonly DB       m_DB;
        // user count
        private int nbAdmin;
        /// <summary>
        /// Per-privilege counts. DisplayUserCount sets them through the out parameters of
        /// User.GetUserCounts, and Shown, NewUser and ModifyUser read them. Until Load has run,
        /// they stay 0.
        /// </summary>
        private int nbDev;
        private int nbInactive;
        private int nbGest;
        private int nbVal;

        // columns index
        private const int IDX_ID = 0;
        /// <summary>
        /// Positions of the columns in the row returned by User.GetSQLListUser. If that query's
        /// column order changes, these must change with it, or Load will put values in the wrong
        /// grid columns.
        /// </summary>
        private const int IDX_LOGIN = 1;
        private const int IDX_IDENTIFER = 2;
        private const int IDX_PRIVILEGE = 3;
        private const int IDX_EMAIL = 4;
        private const int IDX_FIRSTNAME = 5;
        private const int IDX_USR_LASTNAME = 6;
        private const int IDX_PHOTO = 7;
        private const int IDX_RIGHTS = 8;
        private const int IDX_GEST = 9;
        private const int IDX_RIGHTCOUNT = 10;
        private const int IDX_LOCKED = 11;
        private const int IDX_MUSTCHANGEPWD = 12;

        // *** all privileges options
        private readonly frmUser.PrivilegeWrapper m_AdminPriv;
        /// <summary>
        /// One wrapper per privilege, created once in the constructor. fromPrivilege hands back
        /// these same instances, so a ColPriv cell value is always one of the objects in the combo
        /// column's Items, which a DataGridViewComboBoxColumn needs to display it.
        /// </summary>
        private readonly frmUser.PrivilegeWrapper m_DevelPriv;
        private readonly frmUser.PrivilegeWrapper m_ManagerPriv;
        private readonly frmUser.PrivilegeWrapper m_ValidatorPriv;
        private readonly frmUser.PrivilegeWrapper m_ReplierPriv;

        // ***************************************
        // Constructor
        // ***************************************
        public frmUsers(Instance instance, Licence licence, DB db, bool InstCheckOk)
        {
                // Designer controls must exist before anything touches the grid or status labels.
                InitializeComponent();
                dbUsers = new DataTable();

                m_Instance = instance;
                m_Licence = licence;
                m_InstCheckOk = InstCheckOk;
                m_DB = db;

                // Captions come from the WiFoStrings resources, so the combo box and the Licence
                // column show localized privilege names.
                ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                m_ReplierPriv = new frmUser.PrivilegeWrapper(UserPrivilege.REPLIER,   LocRM.GetString("strReplier"));
                m_ValidatorPriv = new frmUser.PrivilegeWrapper(UserPrivilege.VALIDATOR, LocRM.GetString("strValidator"));
                m_ManagerPriv = new frmUser.PrivilegeWrapper(UserPrivilege.MANAGER,   LocRM.GetString("strManager"));
                m_DevelPriv = new frmUser.PrivilegeWrapper(UserPrivilege.DEVELOPER, LocRM.GetString("strDev"));
                m_AdminPriv = new frmUser.PrivilegeWrapper(UserPrivilege.ADMIN, LocRM.GetString("strAdmin"));
                LocRM.ReleaseAllResources();
        }

        // ***************************************
        // Convert a privillege into a wrapper object
        // ***************************************
        private frmUser.PrivilegeWrapper fromPrivilege(UserPrivilege priv)
        {
           // Maps a privilege to its shared wrapper. Any value not listed, REPLIER included, falls
           // to the default branch and gives m_ReplierPriv.
           switch (priv)
           {
              case UserPrivilege.ADMIN:
                 return m_AdminPriv;
              case UserPrivilege.DEVELOPER:
                    return m_DevelPriv;
              case UserPrivilege.MANAGER:
                 return m_ManagerPriv;
              case UserPrivilege.VALIDATOR:
                 return m_ValidatorPriv;
              case UserPrivilege.REPLIER:
              default:
                 return m_ReplierPriv;
           }
        }


        // ***************************************
        // Display an error message
        // ***************************************
        private void ShowErrorMessage(string ErrMsg)
        {
            // An empty or null message is ignored, so callers can pass their error string without
            // checking it first.
            if (!String.IsNullOrEmpty(ErrMsg))
            {
                MessageBox.Show(ErrMsg, "Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Turns an EGtCalData error into a localized password-policy message for the five password
        /// error codes. For any other code, the exception's own Message is returned unchanged.
        /// </summary>
        private string GetInvalidPasswordMessage(ResourceManager LocRM, EGtCalData ex)
        {
            string strRes = ex.Message;
            switch (ex.ErrCode())
            {
                case GtErrors.ERR_CALDATA_INVALIDPASSWORD_SYNTAX: // password syntax
                    strRes = LocRM.GetString("strGtErrPwdSyntax");
                    break;
                case GtErrors.ERR_CALDATA_INVALIDPASSWORD_DICTIONARY: // password in dictionary
                    strRes = LocRM.GetString("strGtErrPwdDictionary");
                    break;
                case GtErrors.ERR_CALDATA_INVALIDPASSWORD_PREVIOUS: // password recently used
                    strRes = LocRM.GetString("strGtErrPwdPrevious");
                    break;
                case GtErrors.ERR_CALDATA_INVALIDPASSWORD_MINLIFETIME: // password minimum lifetime
                    strRes = LocRM.GetString("strGtErrPwdMinLifetime");
                    break;
                case GtErrors.ERR_CALDATA_INVALIDPASSWORD_LOGIN: // password contains login
                    strRes = LocRM.GetString("strGtErrPwdLogin");
                    break;
                default:
                    break;
            }
            return strRes;
        }

        /// <summary>
        /// Text for the Licence column. REPLIER and any value not listed give an empty string, so
        /// only licence-counted privileges show a caption.
        /// </summary>
        private string GetLicenceCaption(UserPrivilege priv, ref ResourceManager LocRM)
        {
            string lic = "";
            switch (priv)
            {
                case UserPrivilege.ADMIN:
                    lic = LocRM.GetString("strAdmin");
                    break;
                case UserPrivilege.DEVELOPER:
                    lic = LocRM.GetString("strDev");
                    break;
                case UserPrivilege.MANAGER:
                    lic = LocRM.GetString("strManager");
                    break;
                case UserPrivilege.VALIDATOR:
                    lic = LocRM.GetString("strValidator");
                    break;
                case UserPrivilege.REPLIER:
                    break;
            }
            return lic;
        }

        // ***************************************
        // Display user datas
        // ***************************************
        private void frmUsers_Load(object sender, EventArgs e)
        {
            // One resource manager for the whole load. It is released on the error path and again
            // after the loop.
            ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            Cursor oldCursor = frmMain.SetWaitCursor();

            // Clears old rows before the reload, since rows are added below by count and filled by
            // index.
            dgvUsers.Rows.Clear();

            try
            {
                // The ORDER BY is appended to the shared list query, so users appear in ascending
                // id order.
                using (DBCommand cmdUsers = m_DB.CreateCommand(User.GetSQLListUser(m_DB) + " ORDER BY USR_ID ASC"))
                {
                    using (var reader = cmdUsers.ExecuteReader())
                    {
                        dbUsers.Load(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                // On a read failure the cursor is restored and the error shown. The method returns
                // before the combo items and counts are set up, so the grid stays empty.
                Cursor.Current = oldCursor;
                string strMsg = string.Format(LocRM.GetString("strListuserInstKO"), ex.Message);
                LocRM.ReleaseAllResources();
                ShowErrorMessage(strMsg);
                return;
            }

            if (dbUsers.Rows.Count > 0)
            {
                // Adds all empty rows in one call. The loop below then fills row idx from
                // DataTable row idx, which relies on both having the same order and count.
                dgvUsers.Rows.Add(dbUsers.Rows.Count);
            }

            // The combo column needs its Items before any ColPriv cell is given a wrapper value.
            DataGridViewComboBoxColumn selectedColumn = (DataGridViewComboBoxColumn)dgvUsers.Columns["ColPriv"];

            selectedColumn.Items.Add(m_ReplierPriv);
            selectedColumn.Items.Add(m_ValidatorPriv);
            selectedColumn.Items.Add(m_ManagerPriv);
            selectedColumn.Items.Add(m_AdminPriv);
            selectedColumn.Items.Add(m_DevelPriv);

            for (int idx = 0; idx < dbUsers.Rows.Count; idx++)
            {
                // Both flags are stored as integers. Any non-zero value shows as true, for example
                // 1 gives a ticked box and 0 an empty one.
                dgvUsers.Rows[idx].Cells["ColMustChangePwd"].Value = Convert.ToInt32(dbUsers.Rows[idx][IDX_MUSTCHANGEPWD]) != 0;
                dgvUsers.Rows[idx].Cells["ColLocked"].Value = Convert.ToInt32(dbUsers.Rows[idx][IDX_LOCKED]) != 0;
                dgvUsers.Rows[idx].Cells["ColId"].Value = dbUsers.Rows[idx][IDX_ID];
                dgvUsers.Rows[idx].Cells["ColLogin"].Value = dbUsers.Rows[idx][IDX_LOGIN];
                dgvUsers.Rows[idx].Cells["ColFirstName"].Value = dbUsers.Rows[idx][IDX_FIRSTNAME];
                dgvUsers.Rows[idx].Cells["ColLastName"].Value = dbUsers.Rows[idx][IDX_USR_LASTNAME];
                dgvUsers.Rows[idx].Cells["ColIdent"].Value = dbUsers.Rows[idx][IDX_IDENTIFER];
   
                // check privilege
                UserPrivilege priv = 0;
                // Only a stored value that matches a defined UserPrivilege is cast and shown.
                // Otherwise priv stays 0 and the ColPriv cell is left without a value.
                if (Enum.IsDefined(typeof(UserPrivilege), dbUsers.Rows[idx][IDX_PRIVILEGE]))
                {
                    priv = (UserPrivilege)dbUsers.Rows[idx][IDX_PRIVILEGE];
                    // fill combolist
                    dgvUsers.Rows[idx].Cells["ColPriv"].Value = fromPrivilege(priv);
                }

                dgvUsers.Rows[idx].Cells["ColEmail"].Value = dbUsers.Rows[idx][IDX_EMAIL];
                dgvUsers.Rows[idx].Cells["ColLicence"].Value = GetLicenceCaption(priv, ref LocRM);

                // Each row carries the context menu, so a right-click on a row opens Modify or
                // Delete for the current selection.
                dgvUsers.Rows[idx].ContextMenuStrip = cmsUSers;
            }

            LocRM.ReleaseAllResources();
            // Must run after the grid is filled: it sets the count fields that frmUsers_Shown,
            // NewUser and ModifyUser read.
            DisplayUserCount();
            Cursor.Current = oldCursor;
            // Called directly with null arguments to set the initial menu state. The handler reads
            // only the grid, so it does not need its arguments.
            dgvUsers_SelectionChanged(null, null);
        }

        // ***************************************
        // Check user counts against the licence
        // ***************************************
        private void frmUsers_Shown(object sender, EventArgs e)
        {
           // Builds one warning from a heading, then one line per privilege over its limit. The
           // heading and trailer texts depend on whether the instance check succeeded. This relies
           // on Load having set the counts first, which WinForms guarantees because Load fires
           // before Shown.
           bool             bExcess = false;
           ResourceManager  LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
           String           strMessage = "";


            if (m_InstCheckOk)
            {
               strMessage = LocRM.GetString("strLicUserWarn");
            } else
            {
               strMessage = LocRM.GetString("strLicUserWarnInstCheckKO");
            }

            
            // Example: with nAdmin 2 and nbAdmin 3, the excess is 1. MakeStringExcess then adds a
            // line made of strOne, the lowercased admin caption and strLicExcess.
            if (nbAdmin > m_Licence.nAdmin)
            {
                bExcess = true;
                strMessage = MakeStringExcess(strMessage, nbAdmin - m_Licence.nAdmin, LocRM.GetString("strAdmin").ToLower());
            }
            if (nbDev > m_Licence.nDev)
            {
               bExcess = true;
               strMessage = MakeStringExcess(strMessage, nbDev - m_Licence.nDev, LocRM.GetString("strDev").ToLower());
            }
            if (nbGest > m_Licence.nGest)
            {
                bExcess = true;
                strMessage = MakeStringExcess(strMessage, nbGest - m_Licence.nGest, LocRM.GetString("strManager").ToLower());
            }
            if (nbVal > m_Licence.nVal)
            {
                bExcess = true;
                strMessage = MakeStringExcess(strMessage, nbVal - m_Licence.nVal, LocRM.GetString("strValidator").ToLower());
            }

            // With no excess and a good instance check, nothing is shown. With no excess but a
            // failed check, only the failed-check trailer is shown.
            if (bExcess)
            {
                if (m_InstCheckOk)
                {
                   strMessage = strMessage + "\r\n" + LocRM.GetString("strLicUserWarn2");
                } else
                {
                   strMessage = strMessage + "\r\n" + LocRM.GetString("strLicUserWarnInstCheckKO2");
                }
                MessageBox.Show(strMessage, @"Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (!m_InstCheckOk)
            {
               strMessage = LocRM.GetString("strLicUserWarnInstCheckKO2");
               MessageBox.Show(strMessage, @"Gathering Tools BraroRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            LocRM.ReleaseAllResources();
        }

        private void frmUsers_FormClosing(object sender, FormClosingEventArgs e)
        {
           // Closes the shared connection. Any exception from Disconnect is swallowed so that
           // closing the form cannot fail.
           if (m_DB != null)
           {
               try
               {
                  m_DB.Disconnect();
               }
               catch
               {}
           }
        }

        /// <summary>
        /// Adds one line naming how many users of one type are over the limit. Example: anb 3 and
        /// astrtype "manager" give "3 managers " followed by strLicExcess. Exactly 1 uses strOne
        /// and the singular form instead.
        /// </summary>
        private string MakeStringExcess(string astr, int anb, String astrtype)
        {
            ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            String strRet;

            if (anb == 1)
            {
                strRet = astr + "\r\n " + LocRM.GetString("strOne") + " " + astrtype + " " + LocRM.GetString("strLicExcess");
            } else
            {
                strRet = astr + "\r\n " + String.Format("{0} " + astrtype + "s " + LocRM.GetString("strLicExcess"), anb);
            }
            LocRM.ReleaseAllResources();
            return strRet;
        }

        private void DisplayUserCount()
        {
            // The counts are read inside their own short transaction on the shared connection.
            m_DB.BeginTransaction();
            User.GetUserCounts(m_DB, out nbAdmin, out nbDev, out nbGest, out nbVal, out nbInactive);
            m_DB.CommitTransaction();

            ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            // Each label reads "caption : count/limit". tsslUser shows the validator count.
            tsslAdm.Text = LocRM.GetString("strAdmin") + String.Format(" : {0}/{1} ", nbAdmin, m_Licence.nAdmin);
            tsslDev.Text = LocRM.GetString("strDev") + String.Format(" : {0}/{1} ", nbDev, m_Licence.nDev);
            tsslGest.Text = LocRM.GetString("strManager") + String.Format(" : {0}/{1} ", nbGest, m_Licence.nGest);
            tsslUser.Text = LocRM.GetString("strValidator") + String.Format(" : {0}/{1} ", nbVal, m_Licence.nVal);
            // A label turns red only when its count is strictly above the limit. A count equal to
            // the limit keeps the normal text color.
            tsslAdm.ForeColor = nbAdmin > m_Licence.nAdmin ? Color.Red : SystemColors.ControlText;
            tsslDev.ForeColor = nbDev > m_Licence.nDev ? Color.Red : SystemColors.ControlText;
            tsslGest.ForeColor = nbGest > m_Licence.nGest ? Color.Red : SystemColors.ControlText;
            tsslUser.ForeColor = nbVal > m_Licence.nVal ? Color.Red : SystemColors.ControlText;
            LocRM.ReleaseAllResources();
        }


        // ***************************************
        // Create new user
        // ***************************************
        private void NewUser()
        {
            // The admin and developer options are enabled only while their counts are strictly
            // below the licence. Example: with nAdmin 2 and nbAdmin 2, admin cannot be chosen for
            // a new user.
            using (frmUser frmData = new frmUser(m_Instance,
                                                 true,
                                                 (nbAdmin < m_Licence.nAdmin),
                                                 (nbDev < m_Licence.nDev)))
            {
                // New accounts default to forcing a password change at first logon.
                frmData.checkMustChangePwd.Checked = true;

                string strErrMsg = "";
                ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);

                try
                {
                    // Nothing is written unless the dialog returns OK.
                    if (frmData.ShowDialog() == DialogResult.OK)
                    {
                        Cursor oldCursor = frmMain.SetWaitCursor();

                        long newUserID = 0;
                        try
                        {
                            UserPrivilege Priv = frmData.GetSelected();
                            String sS = fromPrivilege(frmData.GetSelected()).ToString();

                            m_DB.BeginTransaction();
                           long iEmailHistID;
                           // Id 0 is passed for the new record. InsertDB applies the instance
                           // password policy, returns the new id, and outputs the id of an email
                           // history entry.
                           newUserID = new User( m_DB, 
                                                 0, 
                                                 frmData.tbLogin.Text, 
                                                 frmData.tbPwd.Text, 
                                                 Priv, 
                                                 frmData.tbIdent.Text, 
                                                 frmData.tbEmail.Text, 
                                                 frmData.checkMustChangePwd.Checked, 
                                                 frmData.tbfname.Text,
                                                 frmData.tblname.Text)
                                                .InsertDB(m_DB, m_Instance.Config.PasswordPolicy, out iEmailHistID, false);
                           // Runs inside the same transaction, after the insert, so the new user
                           // is counted against the licence before commit. A shortfall surfaces as
                           // EGtCommandInsufficientUsersLic below.
                           m_Licence.CheckUsersVsLicence(m_DB);
                           var emailSender = new Soldebex.GT.SMTP.SMTPSender(m_Instance.Config.Mails.Sender);
                           Soldebex.GT.SMTP.SMTPSender.Item emailItem = new Soldebex.GT.SMTP.SMTPSender.Item();
                           // Only the first message of type AccountCreated is used. If there is none, no
                           // item is added before Send.
                           foreach (DefaultMessage defMessage in DefaultMessage.GetDefaultMessages(m_DB))
                           {
                              if (defMessage.Type == MessageType.AccountCreated)
                              {
                                 emailItem.To = frmData.tbEmail.Text;
                                 emailItem.Subject = defMessage.Subject;
                                 emailItem.BodyText = defMessage.BodyText;
                                 bool _kept;
                                 // Replaces the login, password and instance URL tags in the body
                                 // one after another. Each call works on the output of the
                                 // previous one.
                                 emailItem.BodyText = TagUtils.UnTagOne(emailItem.BodyText, new SysVarUserLogin(frmData.tbLogin.Text), out _kept);
                                 emailItem.BodyText = TagUtils.UnTagOne(emailItem.BodyText, new SysVarUserPassword(frmData.tbPwd.Text), out _kept);
                                 emailItem.BodyText = TagUtils.UnTagOne(emailItem.BodyText, new SysVarUrlInstanceParams(m_Instance.Config, m_Instance.Name), out _kept);

                                 emailSender.Items.Add(emailItem);
                                 break;
                              }
                           }
                           // Sends before CommitTransaction. An exception from Send is caught
                           // below like any other, and the commit and the grid update are skipped.
                           emailSender.Send(m_Instance.Config);
                           
                            m_DB.CommitTransaction();
                            // A history id of 0 or less means no email history entry, and null is
                            // then passed instead of an array.
                            long[] emailHistIds = (iEmailHistID > 0) ? new long[]{iEmailHistID}: null;
                            Soldebex.GT.GtOnline.MigrationRequest.MigrateNewUsers(new long[]{newUserID}, emailHistIds, m_Instance.Config.GtOnline);

                            // update listbox
                            int ix = dgvUsers.Rows.Add();
                            dgvUsers.Rows[ix].Cells["ColMustChangePwd"].Value = frmData.checkMustChangePwd.Checked;
                            dgvUsers.Rows[ix].Cells["ColId"].Value = newUserID;
                            dgvUsers.Rows[ix].Cells["ColLogin"].Value = frmData.tbLogin.Text;
                            dgvUsers.Rows[ix].Cells["ColFirstName"].Value = frmData.tbfname.Text;
                            dgvUsers.Rows[ix].Cells["ColLastName"].Value = frmData.tblname.Text;
                            dgvUsers.Rows[ix].Cells["ColIdent"].Value = frmData.tbIdent.Text;
                            dgvUsers.Rows[ix].Cells["ColEmail"].Value = frmData.tbEmail.Text;
                            dgvUsers.Rows[ix].Cells["ColPriv"].Value = fromPrivilege(Priv);
                            dgvUsers.Rows[ix].Cells["ColLicence"].Value = fromPrivilege(frmData.GetSelected()).ToString();
                            dgvUsers.Rows[ix].ContextMenuStrip = cmsUSers;
                        }
                        catch (EGtCalDataDuplicateName)
                        {
                            strErrMsg = LocRM.GetString("strDuplicateUserLogin");
                        }
                        catch (EGtCalDataDuplicateEmail)
                        {
                            strErrMsg = LocRM.GetString("strDuplicateUserEmail");
                        }
                        catch (EGtCalData ex)
                        {
                            strErrMsg = GetInvalidPasswordMessage(LocRM, ex);
                        }
                        catch (EGtCommandInsufficientUsersLic)
                        {
                           strErrMsg = LocRM.GetString(@"strGtErrCmdInsufficientUseLicences");
                        }
                        catch (Exception ex)
                        {
                            strErrMsg = string.Format(LocRM.GetString("strCreateUserKO"), ex.Message);
                        }
                        finally
                        {
                            m_DB.RollbackTransaction();
                            Cursor.Current = oldCursor;
                        }
                        // Counts are re-read whether or not the insert succeeded, so the status
                        // bar and later dialogs see current totals.
                        DisplayUserCount();
                        if (!String.IsNullOrEmpty(strErrMsg))
                        {
                            ShowErrorMessage(strErrMsg);
                        }
                      }
                }
                finally
                {
                   frmData.Dispose();
                   LocRM.ReleaseAllResources();
                }
            }
        }

        // ***************************************
        // Delete  a user from the database
        // ***************************************
        private void DeleteUser(int Aindx)
        {
            // An index outside the grid is ignored.
            if ((Aindx < 0) || (Aindx >= dgvUsers.Rows.Count))
            {
                return;
            }

            m_DB.BeginTransaction();
            ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            // The database id comes from the hidden ColId cell, not from the row position.
            Int64 userId = Convert.ToInt64(dgvUsers.Rows[Aindx].Cells["ColId"].Value);
            string strErrMsg = "";
            Cursor oldCursor = frmMain.SetWaitCursor();

            try
            {
                // GtOnline is told about the deletion only after a successful commit.
                User.DeleteDB(m_DB, userId);
                m_DB.CommitTransaction();
                Soldebex.GT.GtOnline.MigrationRequest.MigrationDeleteUser(userId, m_Instance.Config.GtOnline);
            }
            catch (EGtCalDataSessionExist)
            {
                strErrMsg = LocRM.GetString("strSessionExistForUser");
            }
            catch (Exception ex)
            {
                strErrMsg = string.Format(LocRM.GetString("strDelUserKO"), ex.Message);
            }
            finally
            {
                Cursor.Current = oldCursor;
                LocRM.ReleaseAllResources();
                m_DB.RollbackTransaction();
            }
            // On any error the row stays in the grid and the counts are left unchanged.
            if (!string.IsNullOrEmpty(strErrMsg))
            {
                 ShowErrorMessage(strErrMsg);
                 return;
            }
            // The row is removed by index, and the counts are then re-read because a deleted user
            // may have freed a licence slot.
            dgvUsers.Rows.Remove(dgvUsers.Rows[Aindx]);
            DisplayUserCount();
        }

        // ***************************************
        // Modify a given user
        // ***************************************
        private void ModifyUser(int Aindx)
        {
            if ((Aindx < 0) || (Aindx >= dgvUsers.Rows.Count))
            {
                return;
            }

            // Reads the id and privilege from the grid row. The ColPriv cell must hold a
            // PrivilegeWrapper for the cast to work.
            Int64 userId = Convert.ToInt64(dgvUsers.Rows[Aindx].Cells["ColId"].Value);
            // right correct selected in dialog (convert from selected privilege iso column value
            UserPrivilege priv = ((frmUser.PrivilegeWrapper)dgvUsers.Rows[Aindx].Cells["ColPriv"].Value).Privilege;
            bool isAdmin       = priv == UserPrivilege.ADMIN;
            bool isDevel       = priv == UserPrivilege.DEVELOPER;
            // administrator row must be selectable if admin licence is not reached or exact but current priv in administrator
            bool bAdm_enabled  = (nbAdmin < m_Licence.nAdmin)  || (isAdmin  && nbAdmin == m_Licence.nAdmin);
            bool bDev_enabled  = (nbDev < m_Licence.nDev)  || (isDevel && nbDev == m_Licence.nDev);
            using (frmUser frmData = new frmUser(m_Instance, 
                                                 false, 
                                                 bAdm_enabled,
                                                 bDev_enabled))
            {
                // Prefills the dialog from the grid row. Each cell must hold a value, since
                // ToString is called on it directly.
                frmData.SetSelected(priv);
                frmData.tbLogin.Text = dgvUsers.Rows[Aindx].Cells["ColLogin"].Value.ToString();
                frmData.tbIdent.Text = dgvUsers.Rows[Aindx].Cells["ColIdent"].Value.ToString();
                frmData.tbEmail.Text = dgvUsers.Rows[Aindx].Cells["ColEmail"].Value.ToString();
                frmData.tbfname.Text = dgvUsers.Rows[Aindx].Cells["ColFirstName"].Value.ToString();
                frmData.tblname.Text = dgvUsers.Rows[Aindx].Cells["ColLastName"].Value.ToString();
                frmData.checkMustChangePwd.Checked = Convert.ToBoolean(dgvUsers.Rows[Aindx].Cells["ColMustChangePwd"].Value);
                // OK is enabled only when the login is not empty.
                frmData.btnOk.Enabled = !string.IsNullOrEmpty(frmData.tbLogin.Text);

                ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                try
                {
                    // Cancel leaves the grid and the database untouched. The finally block below
                    // still releases the resources.
                    if (frmData.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    dgvUsers.Rows[Aindx].Cells["ColLicence"].Value = fromPrivilege(frmData.GetSelected()).ToString();

                    string strErrMsg = "";
                    Cursor oldCursor = frmMain.SetWaitCursor();
                    m_DB.BeginTransaction();
                    try
                    {
                        string pwd = frmData.tbPwd.Text;
                        priv = frmData.GetSelected();
                        // This constructor takes no DB. The password is passed as typed, and
                        // UpdateDB decides how to apply it under the password policy.
                        User u = new User(  userId,
                                            frmData.tbLogin.Text,
                                            pwd,
                                            priv,
                                            frmData.tbIdent.Text,
                                            frmData.tbEmail.Text,
                                            frmData.checkMustChangePwd.Checked,
                                            frmData.tbfname.Text,
                                            frmData.tblname.Text);
                        try
                        {
                            long iEmailHistID;
                            u.UpdateDB(m_DB, m_Instance.Config.PasswordPolicy, out iEmailHistID);
                            m_Licence.CheckUsersVsLicence(m_DB);
                            m_DB.CommitTransaction();
                            // When there is no email history entry, an empty array is passed here,
                            // where NewUser passes null.
                            long[] emailHistIds = (iEmailHistID > 0) ? new long[]{iEmailHistID}: new long[]{};
                            Soldebex.GT.GtOnline.MigrationRequest.MigrateNewUsers(new long[]{userId}, emailHistIds, m_Instance.Config.GtOnline);

                            // Counts are re-read before the row is patched, because the privilege
                            // may have moved between licence categories.
                            DisplayUserCount();
                            dgvUsers.Rows[Aindx].Cells["ColLogin"].Value = frmData.tbLogin.Text;
                            dgvUsers.Rows[Aindx].Cells["ColIdent"].Value = frmData.tbIdent.Text;
                            dgvUsers.Rows[Aindx].Cells["ColEmail"].Value = frmData.tbEmail.Text;
                            dgvUsers.Rows[Aindx].Cells["ColFirstName"].Value = frmData.tbfname.Text;
                            dgvUsers.Rows[Aindx].Cells["ColLastName"].Value = frmData.tblname.Text;
                            dgvUsers.Rows[Aindx].Cells["ColMustChangePwd"].Value = frmData.checkMustChangePwd.Checked;
                            dgvUsers.Rows[Aindx].Cells["ColPriv"].Value = fromPrivilege(priv);
                        }
                        catch (EGtCalDataDuplicateName)
                        {
                            strErrMsg = LocRM.GetString("strDuplicateUserLogin");
                        }
                        catch (EGtCalDataDuplicateEmail)
                        {
                            strErrMsg = LocRM.GetString("strDuplicateUserEmail");
                        }
                        catch (EGtCalData ex)
                        {
                            strErrMsg = GetInvalidPasswordMessage(LocRM, ex);
                        }
                        catch (EGtCommandInsufficientUsersLic)
                        {
                            strErrMsg = LocRM.GetString(@"strGtErrCmdInsufficientUseLicences");
                        }
                        catch (Exception ex)
                        {
                            strErrMsg = string.Format(LocRM.GetString("strModUserKO"), ex.Message);
                        }
                    }
                    finally
                    {
                        m_DB.RollbackTransaction();
                        Cursor.Current = oldCursor;
                    }
                    if (!string.IsNullOrEmpty(strErrMsg))
                    {
                        ShowErrorMessage(strErrMsg);
                    }
                }
                finally
                {
                   frmData.Dispose();
                   LocRM.ReleaseAllResources();
                }
            }
        }

        // ***************************************
        // Unlock the user with given index (index is the row index in the grid)
        // ***************************************
        private void UnLockUser(int Aindx)
        {
            // An index outside the grid is ignored.
            if ((Aindx < 0) || (Aindx >= dgvUsers.Rows.Count))
            {
                return;
            }
            ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
            Int64 userId = Convert.ToInt64(dgvUsers.Rows[Aindx].Cells["ColId"].Value);
            string strErrMsg = "";
            Cursor oldCursor = frmMain.SetWaitCursor();
            try
            {
                m_DB.BeginTransaction();
                try
                {
                    // Calls UpdateLogonInfo with 0 and false for this user id. The Locked cell is
                    // cleared before the commit.
                    User.UpdateLogonInfo( m_DB, userId, 0, false);
                    dgvUsers.Rows[Aindx].Cells["ColLocked"].Value = false;
                    m_DB.CommitTransaction();
                    // Passes no email history ids, since unlocking sends no mail.
                    Soldebex.GT.GtOnline.MigrationRequest.MigrateNewUsers(new long[]{userId}, null, m_Instance.Config.GtOnline);
                }
                catch (Exception ex)
                {
                    // The inner catch rolls back its own transaction. The outer catch handles a
                    // failure of BeginTransaction itself.
                    m_DB.RollbackTransaction();
                    strErrMsg = ex.Message;
                }
            }
            catch (Exception ex)
            {
                strErrMsg = ex.Message;
            }
            LocRM.ReleaseAllResources();
            Cursor.Current = oldCursor;
            // Refreshes the menus so Unlock is disabled once the row is no longer locked.
            // ShowErrorMessage does nothing when strErrMsg is empty.
            dgvUsers_SelectionChanged(null, null);
            ShowErrorMessage(strErrMsg);
        }
        private void dgvUsers_CellMouseEnter(object sender, DataGridViewCellEventArgs location)
        {
            // Stores the hovered cell for the double-click handler.
            mouseLocation = location;
        }

        // ***************************************
        // Update menu availability
        // ***************************************
        private void dgvUsers_SelectionChanged(object sender, EventArgs e)
        {
            // Unlock is enabled only when the first selected row is marked locked. Modify and
            // Delete are enabled only while some row is selected.
            bool AEnabUnlock  = false;


            if (dgvUsers.SelectedRows.Count != 0)
            {
                AEnabUnlock = Convert.ToBoolean(dgvUsers.Rows[dgvUsers.SelectedRows[0].Index].Cells["ColLocked"].Value);
            }

            mntsmiModifyUser.Enabled = (dgvUsers.SelectedRows.Count != 0);
            mntsmiDeleteUser.Enabled = (dgvUsers.SelectedRows.Count != 0);
            mntsmiUnlockUser.Enabled = AEnabUnlock;
        }


        // ***************************************
        // Double click event
        // ***************************************
        private void dgvUsers_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Row index -1 is the column header, so a double-click there does nothing.
            if ((mouseLocation.RowIndex >= 0) && (mouseLocation.RowIndex < dgvUsers.Rows.Count))
            {
                ModifyUser(mouseLocation.RowIndex);
            }
        }

        // ***************************************
        // Create new User
        // ***************************************
        private void mntsmiNewUser_Click(object sender, EventArgs e)
        {
            NewUser();
        }

        // ***************************************
        // Modify User
        // ***************************************
        private void mntsmiModifyUser_Click(object sender, EventArgs e)
        {
            // The context menu's Modify item is wired to this handler too. It acts on the first
            // selected row.
            if (dgvUsers.SelectedRows.Count != 0)
            {
                ModifyUser(dgvUsers.SelectedRows[0].Index);
            }
        }

        // ***************************************
        // Delete User
        // ***************************************
        private void mntsmiDeleteUser_Click(object sender, EventArgs e)
        {
            if (dgvUsers.SelectedRows.Count != 0)
            {
                ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                // Asks for confirmation with the login inserted into strConfDelUser. The Delete
                // item of the context menu also comes here.
                if (MessageBox.Show(string.Format(LocRM.GetString("strConfDelUser"), dgvUsers.Rows[dgvUsers.SelectedRows[0].Index].Cells["ColLogin"].Value), 
                                    "Gathering Tools BraroRa", 
                                    MessageBoxButtons.OKCancel, 
                                    MessageBoxIcon.Question) == DialogResult.OK)
                {
                    DeleteUser(dgvUsers.SelectedRows[0].Index);
                }
                LocRM.ReleaseAllResources();
            }
        }

        // ***************************************
        // UnLock User
        // ***************************************
        private void mntsmiUnlockUser_Click(object sender, EventArgs e)
        {
            if (dgvUsers.SelectedRows.Count != 0)
            {
                ResourceManager LocRM = new ResourceManager("Brarora.WiFoStrings", typeof(frmMain).Assembly);
                // Asks for confirmation with the login inserted into strConfUnlockUser before
                // unlocking.
                if (MessageBox.Show(string.Format(LocRM.GetString("strConfUnlockUser"), dgvUsers.Rows[dgvUsers.SelectedRows[0].Index].Cells["ColLogin"].Value),
                                    "Gathering Tools BraroRa",
                                    MessageBoxButtons.OKCancel,
                                    MessageBoxIcon.Question) == DialogResult.OK)
                {
                    UnLockUser(dgvUsers.SelectedRows[0].Index);
                }
                LocRM.ReleaseAllResources();
            }
        }

        private void cmsUSers_Opening(object sender, CancelEventArgs e)
        {
            // Enables the context items only when a row is selected.
            tsmiModifyUser.Enabled = (dgvUsers.SelectedRows.Count != 0);
            tsmiDeleteUser.Enabled = (dgvUsers.SelectedRows.Count != 0);
        }
    }
}
