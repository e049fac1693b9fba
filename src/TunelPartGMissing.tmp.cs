namespace _valmeTia {
class TunelSlope {}
class TunelTipKesitCreateResult {}
class TunelAntetAyarlariForm : System.Windows.Forms.Form {}
class DeverEditoru {}
class BlockKontrolEdit {}
}
