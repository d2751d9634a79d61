/*
 * Enumerates Yes and No answers, each with an all-items variant, plus None.
 */
using System.Windows.Forms;
using SolreRen.UtilityClasses;

namespace FTP_Client_Pocket.UtilityForms {
  #region Public Types

  public enum QuestionDialogReturn {
    None, Yes, YesAll, No, NoAll
  }

  #endregion

}
