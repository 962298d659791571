/*
 * Plain record of one scheduled task's name, run times, last result, enabled flag and arguments,
 * for display.
 */
using System;
using System.Windows.Forms;

using MultiCommon;

namespace FilePw {
  // 予約タスクの表示用データ
  internal sealed class DravolixTaskInfo {

    public string Name;
    public DateTime NextRun;
    public DateTime LastRun;
    public int LastResult;
    public bool Enabled;
    public string Arguments;
  }
}
