using System.Collections.Generic;
using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// Pure mapping from one connection's picked slots to a chip state. Only editable slots count:
/// none editable ⇒ disabled; all of them not excluded ⇒ on; all excluded ⇒ off; otherwise mixed.
/// </summary>
public static class SelectionChipRules
{
  public static ChipState For(IEnumerable<UploadSlot> slotsOfOneConnectionAmongPicked)
  {
    int editable = 0, ready = 0;
    foreach (UploadSlot s in slotsOfOneConnectionAmongPicked)
    {
      if (!s.IsEditable) continue;
      editable++;
      if (s.State != SlotState.Excluded) ready++;
    }
    // An empty sequence or one with only non-editable slots lands here, before any ready
    // comparison.
    if (editable == 0) return ChipState.Disabled;
    // Checked before Off, so editable slots are never reported as both; three of four ready gives
    // Mixed.
    if (ready == editable) return ChipState.On;
    if (ready == 0) return ChipState.Off;
    return ChipState.Mixed;
  }
}
