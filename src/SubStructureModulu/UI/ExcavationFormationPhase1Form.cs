/*
 * Provides a Civil 3D dialog for editing excavation type definitions and for running excavation
 * generation on the active drawing. Pipe definitions are keyed by pipe type and manhole
 * definitions by block name. The constructor captures the active document, builds a network
 * snapshot and loads the saved type store; the snapshot and store then fill the choice lists and
 * the editable lists. Save and delete change the store's lists in memory, write the whole store
 * back through Persist and rebind the lists, keeping the selection by Id. The grading button
 * regenerates the bottoms, models daylight against a chosen TIN surface through a reflected
 * elevation sampler, builds and tags new surfaces, and erases older tagged ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.KaziModelleyici.Core;
using _valmeTia.KaziModelleyici.Services;
using _valmeTia.SubStructureModulu.Application;
using _valmeTia.SubStructureModulu.Civil3D;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Experimental;
using _valmeTia.SubStructureModulu.Integration;
using _valmeTia.SubStructureModulu.Persistence;
using ExcavationSettings = _valmeTia.KaziModelleyici.Core.ExcavationSettings;
using DocumentApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia.SubStructureModulu.UI
{
    /// <summary>
    /// The form stays bound to one document and one in-memory store for its whole life, and every
    /// database read or write goes through the captured document.
    /// </summary>
    public sealed class ExcavationFormationPhase1Form : Form
    {
        /// <summary>
        /// Captured once in the constructor, so the form keeps working on the drawing that was
        /// active when it opened, even if another drawing becomes active later.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Assigned only in the constructor and read only by LoadChoices, so network changes made
        /// while the form is open do not reach the pipe type or block choices.
        /// </summary>
        private InfrastructureNetworkSnapshot _snapshot;
        /// <summary>
        /// Working copy of the saved definitions. Save and delete edit its lists directly, and
        /// Persist writes the whole store back to the drawing.
        /// </summary>
        private ExcavationFormationTypeStore _store;

        private readonly ListBox _pipeList = new ListBox();
        private readonly TextBox _pipeName = new TextBox();
        private readonly ComboBox _pipeType = new ComboBox();
        /// <summary>
        /// Each Num call sets the default, minimum, maximum and decimal places. SetValue later
        /// clamps stored values into these ranges, so a stored bottom width of 1500 shows as 1000
        /// and is saved back as 1000 on the next save.
        /// </summary>
        private readonly NumericUpDown _pipeWidth = Num(1.00M, 0.001M, 1000.0M, 3);
        private readonly NumericUpDown _pipeInvertToLeanTop = Num(0.20M, 0.0M, 100.0M, 3);
        private readonly NumericUpDown _pipeLean = Num(0.10M, 0.0M, 100.0M, 3);
        /// <summary>
        /// The working clearance minimum is 0, so a zero clearance is accepted here, as the field
        /// label allows.
        /// </summary>
        private readonly NumericUpDown _pipeWork = Num(0.00M, 0.0M, 100.0M, 3);
        /// <summary>
        /// The minimum of 0.001 keeps the ratio positive. The grading settings built in
        /// Grading_Click use their own fixed 1.0 cut and fill ratios, not this value.
        /// </summary>
        private readonly NumericUpDown _pipeSlope = Num(1.00M, 0.001M, 100.0M, 3);
        private readonly Button _pipeSave = new Button();
        private readonly Button _pipeDelete = new Button();

        private readonly ListBox _mhList = new ListBox();
        private readonly TextBox _mhName = new TextBox();
        private readonly ComboBox _mhBlock = new ComboBox();
        private readonly NumericUpDown _mhLean = Num(0.10M, 0.0M, 100.0M, 3);
        private readonly NumericUpDown _mhWork = Num(0.00M, 0.0M, 100.0M, 3);
        private readonly NumericUpDown _mhSlope = Num(1.00M, 0.001M, 100.0M, 3);
        private readonly Button _mhSave = new Button();
        private readonly Button _mhDelete = new Button();

        private readonly Button _generate = new Button();
        private readonly ComboBox _terrain = new ComboBox();
        private readonly TextBox _surfaceName = new TextBox();
        private readonly Button _grading = new Button();
        private readonly TextBox _result = new TextBox();

        /// <summary>
        /// Throws when there is no active document, so the form cannot be created without a
        /// drawing.
        /// </summary>
        public ExcavationFormationPhase1Form()
        {
            _doc = DocumentApplication.DocumentManager.MdiActiveDocument;
            if (_doc == null) throw new InvalidOperationException("Aktif Civil 3D çizimi bulunamadı.");
            _snapshot = new InfrastructureSnapshotBuilder().Build(_doc.Database);
            _store = ExcavationFormationTypeRepository.Load(_doc.Database);
            // LoadChoices must run before RefreshLists. Binding the lists fires
            // SelectedIndexChanged, and the Show*Selection handlers can only select a pipe type or
            // block that is already in the combo items.
            BuildUi();
            LoadChoices();
            RefreshLists();
        }

        /// <summary>
        /// Places every control at fixed pixel positions. The tab control fills the top 520 pixels,
        /// and the generate button, the terrain and surface inputs and the log box sit below it at
        /// y 535 and lower.
        /// </summary>
        private void BuildUi()
        {
            Text = "Altyapı Kazı Tabanı FeatureLine - Faz 1";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1040, 850);
            MinimumSize = new Size(940, 760);
            Font = new Font("Segoe UI", 9F);
            var tabs = new TabControl { Dock = DockStyle.Top, Height = 520 };
            var pipePage = new TabPage("Boru Kazı Tipleri");
            var mhPage = new TabPage("Baca Kazı Tipleri");
            tabs.TabPages.Add(pipePage);
            tabs.TabPages.Add(mhPage);
            Controls.Add(tabs);
            BuildPipePage(pipePage);
            BuildManholePage(mhPage);

            _generate.Text = "KAZI TABANLARINI ÜRET / GÜNCELLE";
            _generate.Font = new Font(Font, FontStyle.Bold);
            _generate.Location = new Point(18, 535);
            _generate.Size = new Size(390, 44);
            _generate.Click += Generate_Click;
            Controls.Add(_generate);

            var terrainLabel = new Label { Text = "Hedef Arazi", Location = new Point(18, 598), Size = new Size(105, 24) };
            Controls.Add(terrainLabel);
            _terrain.DropDownStyle = ComboBoxStyle.DropDownList;
            _terrain.Location = new Point(128, 594);
            _terrain.Size = new Size(350, 28);
            Controls.Add(_terrain);
            var surfaceLabel = new Label { Text = "Kazı Yüzeyi", Location = new Point(18, 633), Size = new Size(105, 24) };
            Controls.Add(surfaceLabel);
            _surfaceName.Location = new Point(128, 629);
            _surfaceName.Size = new Size(350, 28);
            // Grading_Click falls back to this same name when the box is left blank.
            _surfaceName.Text = "PELNEVIO_ALTYAPI_KAZI";
            Controls.Add(_surfaceName);

            _grading.Text = "ŞEVLİ KAZI YÜZEYİNİ ÜRET / GÜNCELLE";
            _grading.Font = new Font(Font, FontStyle.Bold);
            _grading.Location = new Point(500, 594);
            _grading.Size = new Size(513, 63);
            _grading.Click += Grading_Click;
            // Grading starts disabled; generating the excavation bottoms enables it.
            _grading.Enabled = false;
            Controls.Add(_grading);

            _result.Location = new Point(18, 676);
            _result.Size = new Size(995, 140);
            _result.Multiline = true;
            _result.ReadOnly = true;
            _result.ScrollBars = ScrollBars.Vertical;
            Controls.Add(_result);
        }

        /// <summary>
        /// Stacks seven fields at x = 350 through AddField, 48 pixels apart starting at y = 24, so
        /// y reaches 24 + 7 × 48 = 360 and the save and delete buttons are drawn at y = 370.
        /// </summary>
        private void BuildPipePage(Control host)
        {
            _pipeList.Location = new Point(18, 18);
            _pipeList.Size = new Size(300, 440);
            // Selecting an item copies that definition into the editors. Rebinding in RefreshLists
            // raises this event too, so the editors follow the restored selection.
            _pipeList.SelectedIndexChanged += (a, b) => ShowPipeSelection();
            host.Controls.Add(_pipeList);

            const int x = 350;
            int y = 24;
            AddField(host, "Kazı Tipi Adı", _pipeName, x, ref y);
            _pipeType.DropDownStyle = ComboBoxStyle.DropDownList;
            AddField(host, "Boru Tipi", _pipeType, x, ref y);
            AddField(host, "Taban Genişliği (m)", _pipeWidth, x, ref y);
            AddField(host, "Akar → Grobeton Üstü (m)", _pipeInvertToLeanTop, x, ref y);
            AddField(host, "Grobeton Kalınlığı (m)", _pipeLean, x, ref y);
            AddField(host, "Çalışma Payı (m) [0 olabilir]", _pipeWork, x, ref y);
            AddField(host, "Şev H/V [şimdilik sadece kayıt]", _pipeSlope, x, ref y);
            _pipeSave.Text = "KAYDET / GÜNCELLE";
            _pipeSave.Location = new Point(x + 180, y + 10);
            _pipeSave.Size = new Size(180, 38);
            _pipeSave.Click += PipeSave_Click;
            host.Controls.Add(_pipeSave);
            _pipeDelete.Text = "SİL";
            _pipeDelete.Location = new Point(x + 370, y + 10);
            _pipeDelete.Size = new Size(90, 38);
            _pipeDelete.Click += PipeDelete_Click;
            host.Controls.Add(_pipeDelete);
        }

        /// <summary>
        /// Same layout as the pipe page with five fields: y reaches 24 + 5 × 48 = 264, the note
        /// goes at 272, and after the extra 55 the buttons land at 264 + 55 + 10 = 329.
        /// </summary>
        private void BuildManholePage(Control host)
        {
            _mhList.Location = new Point(18, 18);
            _mhList.Size = new Size(300, 440);
            _mhList.SelectedIndexChanged += (a, b) => ShowManholeSelection();
            host.Controls.Add(_mhList);

            const int x = 350;
            int y = 24;
            AddField(host, "Kazı Tipi Adı", _mhName, x, ref y);
            _mhBlock.DropDownStyle = ComboBoxStyle.DropDownList;
            AddField(host, "Baca Block Tipi", _mhBlock, x, ref y);
            AddField(host, "Grobeton Kalınlığı (m)", _mhLean, x, ref y);
            AddField(host, "Çalışma Payı (m) [0 olabilir]", _mhWork, x, ref y);
            AddField(host, "Şev H/V [şimdilik sadece kayıt]", _mhSlope, x, ref y);
            var note = new Label
            {
                Text = "Baca kazısı aktif Alt Parça altından üretilir. " +
                       "Custom Alt Parça kullanılıyorsa template plan zarfı, aksi halde LowerBoundary kullanılır.",
                Location = new Point(x, y + 8),
                Size = new Size(610, 45)
            };
            host.Controls.Add(note);
            // Moves the buttons below the 45-pixel-high note so the two do not overlap.
            y += 55;
            _mhSave.Text = "KAYDET / GÜNCELLE";
            _mhSave.Location = new Point(x + 180, y + 10);
            _mhSave.Size = new Size(180, 38);
            _mhSave.Click += ManholeSave_Click;
            host.Controls.Add(_mhSave);
            _mhDelete.Text = "SİL";
            _mhDelete.Location = new Point(x + 370, y + 10);
            _mhDelete.Size = new Size(90, 38);
            _mhDelete.Click += ManholeDelete_Click;
            host.Controls.Add(_mhDelete);
        }

        /// <summary>
        /// Puts the label in a 250-pixel column and the input 260 pixels to the right, then
        /// advances the caller's y by 48 through ref, so consecutive calls stack the rows.
        /// </summary>
        private static void AddField(Control host, string labelText, Control input, int x, ref int y)
        {
            var label = new Label { Text = labelText, Location = new Point(x, y + 6), Size = new Size(250, 25) };
            input.Location = new Point(x + 260, y);
            input.Size = new Size(330, 28);
            host.Controls.Add(label);
            host.Controls.Add(input);
            y += 48;
        }

        /// <summary>
        /// Fills the pipe type combo from the snapshot, and the block combo from the union of the
        /// snapshot's manhole nodes, the saved manhole definitions and the experimental assembly
        /// types. It then reloads the terrain list.
        /// </summary>
        private void LoadChoices()
        {
            _pipeType.Items.Clear();
            // Blank pipe types are dropped and case-insensitive duplicates collapse to the first
            // spelling seen, so "PVC" and "pvc" give one entry.
            foreach (var p in (_snapshot.Pipes ?? new List<InfrastructurePipeSnapshot>()).Select(x => x.PipeType)
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                _pipeType.Items.Add(p);

            _mhBlock.Items.Clear();
            // The case-insensitive set makes a block name that comes from several sources appear
            // once in the combo.
            var blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hat in _snapshot.Hats ?? new List<InfrastructureHatSnapshot>())
            {
                if (hat == null || hat.Nodes == null) continue;
                foreach (var node in hat.Nodes)
                {
                    if (node != null && !string.IsNullOrWhiteSpace(node.ManholeBlockName))
                        blocks.Add(node.ManholeBlockName);
                }
            }
            // Saved definitions add their block names too, trimmed, so a definition whose block no
            // longer appears in the network can still be shown and re-saved.
            foreach (var mh in _store.ManholeTypes ?? new List<ManholeExcavationTypeDefinition>())
                if (mh != null && !string.IsNullOrWhiteSpace(mh.ManholeBlockName)) blocks.Add(mh.ManholeBlockName.Trim());

            try
            {
                using (var tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    // Experimental assembly block names are read in their own transaction. Any
                    // exception here is swallowed by the catch below, and the list keeps the
                    // snapshot and store names.
                    var experimentalAssemblies = ExperimentalManholeAssemblyTypeRepository.Load(_doc.Database, tr);
                    if (experimentalAssemblies?.Types != null)
                    {
                        foreach (var assemblyType in experimentalAssemblies.Types)
                            if (assemblyType != null && !string.IsNullOrWhiteSpace(assemblyType.BlockName))
                                blocks.Add(assemblyType.BlockName);
                    }
                    tr.Commit();
                }
            }
            catch
            {
                // Network seçimi kazı-tipi editörüne engel olmamalı; block listesi snapshot'tan devam eder.
            }

            // Items are added only after all sources are merged, so the combo is sorted across
            // every source.
            foreach (var b in blocks.OrderBy(x => x)) _mhBlock.Items.Add(b);

            LoadTerrainChoices();
        }

        /// <summary>
        /// Rebinds both lists from the store while keeping the current selection. Ids are captured
        /// first because clearing DataSource drops the selection. When a list is empty, the first
        /// combo choice is preselected so a new definition starts with a default.
        /// </summary>
        private void RefreshLists()
        {
            var selectedPipeId = (_pipeList.SelectedItem as PipeExcavationTypeDefinition)?.Id;
            var selectedManholeId = (_mhList.SelectedItem as ManholeExcavationTypeDefinition)?.Id;
            var pipeTypes = (_store.PipeTypes ?? new List<PipeExcavationTypeDefinition>())
                .Where(x => x != null).ToList();
            // Setting DataSource to null before assigning the new list forces the ListBox to
            // rebind, even if the store's contents changed in place.
            _pipeList.DataSource = null;
            _pipeList.DisplayMember = "Name";
            _pipeList.DataSource = pipeTypes;
            if (pipeTypes.Count > 0)
            {
                // If the previously selected Id is gone, for example because a save replaced it,
                // FindIndex returns -1 and the first item is selected instead.
                var index = selectedPipeId.HasValue
                    ? pipeTypes.FindIndex(x => x.Id == selectedPipeId.Value)
                    : -1;
                _pipeList.SelectedIndex = index >= 0 ? index : 0;
            }
            else if (_pipeType.Items.Count > 0 && _pipeType.SelectedIndex < 0)
            {
                _pipeType.SelectedIndex = 0;
            }

            var manholeTypes = (_store.ManholeTypes ?? new List<ManholeExcavationTypeDefinition>())
                .Where(x => x != null).ToList();
            _mhList.DataSource = null;
            _mhList.DisplayMember = "Name";
            _mhList.DataSource = manholeTypes;
            if (manholeTypes.Count > 0)
            {
                var index = selectedManholeId.HasValue
                    ? manholeTypes.FindIndex(x => x.Id == selectedManholeId.Value)
                    : -1;
                _mhList.SelectedIndex = index >= 0 ? index : 0;
            }
            else if (_mhBlock.Items.Count > 0 && _mhBlock.SelectedIndex < 0)
            {
                _mhBlock.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Copies the selected definition into the editors. If its pipe type is not among the combo
        /// items, SelectCombo leaves the combo empty and a later save reads an empty pipe type.
        /// </summary>
        private void ShowPipeSelection()
        {
            if (!(_pipeList.SelectedItem is PipeExcavationTypeDefinition x)) return;
            _pipeName.Text = x.Name ?? string.Empty;
            SelectCombo(_pipeType, x.PipeType);
            // SetValue clamps each stored number into the control's range, because assigning an
            // out-of-range Value to a NumericUpDown throws.
            SetValue(_pipeWidth, x.BottomWidth);
            SetValue(_pipeInvertToLeanTop, x.InvertToLeanConcreteTop);
            SetValue(_pipeLean, x.LeanConcreteThickness);
            SetValue(_pipeWork, x.WorkingClearance);
            SetValue(_pipeSlope, x.SlopeHorizontalPerVertical);
        }

        private void ShowManholeSelection()
        {
            if (!(_mhList.SelectedItem is ManholeExcavationTypeDefinition x)) return;
            _mhName.Text = x.Name ?? string.Empty;
            SelectCombo(_mhBlock, x.ManholeBlockName);
            SetValue(_mhLean, x.LeanConcreteThickness);
            SetValue(_mhWork, x.WorkingClearance);
            SetValue(_mhSlope, x.SlopeHorizontalPerVertical);
        }

        private void PipeSave_Click(object sender, EventArgs e)
        {
            try
            {
                var current = _pipeList.SelectedItem as PipeExcavationTypeDefinition;
                // The form values are checked on a new definition; the selected object is edited in
                // place only when its pipe type matches, otherwise the new definition is added.
                var candidate = new PipeExcavationTypeDefinition();
                ReadPipeFields(candidate);
                candidate.Validate();
                // If the user changes the pipe type of a selected definition, for example from T1
                // to T2, the candidate is saved as a new item and the T1 definition stays. If the
                // type is unchanged, the selected object is updated and keeps its Id.
                var item = current != null
                    && string.Equals(current.PipeType, candidate.PipeType, StringComparison.OrdinalIgnoreCase)
                    ? current : candidate;
                // The current object receives the same values that just passed Validate on the
                // candidate.
                if (item != candidate) ReadPipeFields(item);
                // Keeps at most one definition per pipe type, compared case-insensitively: any
                // other item with the same type but a different Id is replaced by the one being
                // saved.
                _store.PipeTypes.RemoveAll(x => x != null && x.Id != item.Id
                    && string.Equals(x.PipeType, item.PipeType, StringComparison.OrdinalIgnoreCase));
                // The item is added only when no entry has its Id, so updating in place never
                // duplicates it.
                if (!_store.PipeTypes.Any(x => x != null && x.Id == item.Id)) _store.PipeTypes.Add(item);
                // If Persist throws, the in-memory lists already hold the change and the catch
                // only shows the message.
                Persist();
                RefreshLists();
                _result.Text = "Boru kazı tipi kaydedildi: " + item.Name;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Boru Kazı Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Converts the decimal editor values to double and trims the name. Convert.ToString of a
        /// null selection returns an empty string, so an unselected combo yields an empty pipe
        /// type.
        /// </summary>
        private void ReadPipeFields(PipeExcavationTypeDefinition item)
        {
            item.Name = _pipeName.Text.Trim();
            item.PipeType = Convert.ToString(_pipeType.SelectedItem) ?? string.Empty;
            item.BottomWidth = (double)_pipeWidth.Value;
            item.InvertToLeanConcreteTop = (double)_pipeInvertToLeanTop.Value;
            item.LeanConcreteThickness = (double)_pipeLean.Value;
            item.WorkingClearance = (double)_pipeWork.Value;
            item.SlopeHorizontalPerVertical = (double)_pipeSlope.Value;
        }

        /// <summary>
        /// Unlike the pipe save, this writes straight into the selected definition, or into a new
        /// one when nothing is selected, and validates afterwards. The store is saved only if
        /// Validate passes.
        /// </summary>
        private void ManholeSave_Click(object sender, EventArgs e)
        {
            try
            {
                var current = _mhList.SelectedItem as ManholeExcavationTypeDefinition;
                var item = current ?? new ManholeExcavationTypeDefinition();
                item.Name = _mhName.Text.Trim();
                item.ManholeBlockName = Convert.ToString(_mhBlock.SelectedItem) ?? string.Empty;
                item.LeanConcreteThickness = (double)_mhLean.Value;
                item.WorkingClearance = (double)_mhWork.Value;
                item.SlopeHorizontalPerVertical = (double)_mhSlope.Value;
                item.Validate();
                // Keeps at most one definition per manhole block name, compared
                // case-insensitively, by removing any other Id with the same block.
                _store.ManholeTypes.RemoveAll(x => x != null && x.Id != item.Id
                    && string.Equals(x.ManholeBlockName, item.ManholeBlockName, StringComparison.OrdinalIgnoreCase));
                if (!_store.ManholeTypes.Any(x => x != null && x.Id == item.Id)) _store.ManholeTypes.Add(item);
                Persist();
                RefreshLists();
                _result.Text = "Baca kazı tipi kaydedildi: " + item.Name;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Baca Kazı Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Removes the selected definition by Id without a confirmation prompt, saves, and lets
        /// RefreshLists select the first remaining item.
        /// </summary>
        private void PipeDelete_Click(object sender, EventArgs e)
        {
            if (!(_pipeList.SelectedItem is PipeExcavationTypeDefinition item)) return;
            _store.PipeTypes.RemoveAll(x => x != null && x.Id == item.Id);
            Persist();
            RefreshLists();
        }

        private void ManholeDelete_Click(object sender, EventArgs e)
        {
            if (!(_mhList.SelectedItem is ManholeExcavationTypeDefinition item)) return;
            _store.ManholeTypes.RemoveAll(x => x != null && x.Id == item.Id);
            Persist();
            RefreshLists();
        }

        /// <summary>
        /// Locks the document for the save; the using block releases the lock even when Save
        /// throws.
        /// </summary>
        private void Persist()
        {
            using (_doc.LockDocument()) ExcavationFormationTypeRepository.Save(_doc.Database, _store);
        }

        /// <summary>
        /// Runs a new coordinator on each click and shows its summary. Grading is enabled only when
        /// at least one pipe or manhole bottom was produced, so a run giving 0 + 0 disables it
        /// again. At most 8 warnings are appended.
        /// </summary>
        private void Generate_Click(object sender, EventArgs e)
        {
            try
            {
                var result = new ExcavationFormationCoordinator().GenerateAll(_doc);
                _result.Text = result.ToUserText();
                _grading.Enabled = result.PipeBottomCount + result.ManholeBottomCount > 0;
                if (result.Warnings.Count > 0)
                    _result.AppendText(Environment.NewLine + string.Join(Environment.NewLine, result.Warnings.Take(8)));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kazı taban FeatureLine üretimi başarısız:\n" + ex.Message,
                    "Kazı Tabanı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lists the drawing's TIN surfaces as grading targets, skipping non-TIN surfaces and
        /// surfaces tagged as excavation surfaces from this generator, then selects the first one.
        /// It is called again after grading so that newly generated surfaces stay out of the list.
        /// </summary>
        private void LoadTerrainChoices()
        {
            _terrain.Items.Clear();
            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            // Without a Civil document the combo stays empty, and Grading_Click then asks the user
            // to pick a surface.
            if (civilDoc == null) return;
            using (_doc.LockDocument())
            using (var tr = _doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in civilDoc.GetSurfaceIds())
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is TinSurface surface))
                        continue;
                    if (GeneratedObjectRegistry.TryReadTag(surface, out GeneratedObjectTagData tag)
                        && tag.ProjectId == ExcavationFormationGenerationIdentity.Phase1ProjectId
                        && tag.Role == GeneratedObjectRole.ExcavationSurface)
                    {
                        // Önceden üretilmiş otomatik kazı yüzeyi ikinci bir girdi terrain olarak
                        // listelenmez.
                        continue;
                    }
                    _terrain.Items.Add(new SurfaceChoice { Id = id, Name = surface.Name });
                }
                tr.Commit();
            }
            if (_terrain.Items.Count > 0) _terrain.SelectedIndex = 0;
        }

        /// <summary>
        /// Reruns bottom generation so the sources are current, then, under one document lock,
        /// reads the source feature lines, analyzes the model, samples daylight against the target,
        /// and builds and publishes the TIN. PublishGeneratedSurfaces is the only step here that
        /// erases older tagged surfaces, so any exception thrown before it leaves them in place.
        /// </summary>
        private void Grading_Click(object sender, EventArgs e)
        {
            var choice = _terrain.SelectedItem as SurfaceChoice;
            if (choice == null || choice.Id.IsNull)
            {
                MessageBox.Show(this, "Hedef arazi TIN Surface seçin.", "Şevli Kazı",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string surfaceName = (_surfaceName.Text ?? string.Empty).Trim();
            // A blank name falls back to the same default the text box starts with.
            if (surfaceName.Length == 0) surfaceName = "PELNEVIO_ALTYAPI_KAZI";
            try
            {
                // Clearing first makes the log show only this run.
                _result.Clear();
                // Formation is regenerated here even if the generate button was used, so grading
                // always reads freshly generated bottoms.
                var formationResult = new ExcavationFormationCoordinator().GenerateAll(_doc);
                AppendLog("[PELNEVIO][KAZI-GRADING][SOURCE] Formation: " + formationResult.ToUserText());
                foreach (string warning in formationResult.Warnings.Take(8))
                    AppendLog("[PELNEVIO][KAZI-GRADING][SKIP] " + warning);

                List<ExcavationSourceFeatureLine> sources;
                ExcavationModelResult model;
                ExcavationTinSurfaceBuilder.BuildResult build;
                using (_doc.LockDocument())
                {
                    var adapter = new ExcavationFormationModelAdapter();
                    // With no usable pipe or manhole source the run stops before any model or
                    // surface is built.
                    sources = adapter.ReadSources(_doc.Database, choice.Id, 100d);
                    if (sources.Count == 0)
                        throw new InvalidOperationException("Kazı grading için geçerli boru/baca FeatureLine kaynağı bulunamadı.");

                    ObjectId targetSurfaceId = choice.Id;
                    string targetHandle = string.Empty;
                    // The target's handle is read in a short transaction and passed as text in the
                    // settings alongside the ObjectId.
                    using (Transaction targetTr = _doc.Database.TransactionManager.StartTransaction())
                    {
                        TinSurface target = targetTr.GetObject(targetSurfaceId, OpenMode.ForRead) as TinSurface;
                        if (target == null)
                            throw new InvalidOperationException("Hedef arazi TIN Surface açılamadı.");
                        targetHandle = target.Handle.ToString();
                        targetTr.Commit();
                    }
                    // Working space, slopes, daylight distance and sample interval are fixed here
                    // rather than read from the type editors.
                    var settings = new ExcavationSettings
                    {
                        TargetSurfaceId = targetSurfaceId,
                        TargetSurfaceHandle = targetHandle,
                        WorkingSpace = 0.0,
                        CutHorizontalPerVertical = 1.0,
                        FillHorizontalPerVertical = 1.0,
                        MaxDaylightDistance = 100.0,
                        DaylightSampleInterval = 1.0,
                        UseExplicitWorkingBoundaries = true
                    };
                    var modelEngine = new ExcavationModelEngine();
                    model = modelEngine.Analyze(sources, settings);
                    // The daylight preview runs on the analyzed model before the diagnostics and
                    // the composite boundary check read it.
                    BuildDaylightPreview(_doc.Database, targetSurfaceId, modelEngine, model, settings);
                    WritePreTinDiagnostics(model);

                    // Groups without composite boundaries count as 0. If every group has none, the
                    // run stops before the TIN builder is called.
                    int compositeCount = model.Groups.Sum(g => g.CompositeDaylightBoundaries == null ? 0 : g.CompositeDaylightBoundaries.Count);
                    if (compositeCount <= 0)
                        throw new InvalidOperationException("Geçerli birleşik daylight adası üretilemedi; önceki iyi kazı yüzeyi korunuyor.");

                    var builder = new ExcavationTinSurfaceBuilder();
                    build = builder.Build(
                        _doc.Database, targetSurfaceId, model, settings, surfaceName);
                    // Logged before the check below; WriteTinBuildDiagnostics handles a null
                    // result itself.
                    WriteTinBuildDiagnostics(build);
                    if (build == null || build.Items.Count == 0)
                    {
                        // Appends up to 6 builder diagnostics to the error so the message box
                        // shows why no island was produced.
                        string details = build == null || build.Diagnostics == null || build.Diagnostics.Count == 0 ? string.Empty : string.Join(Environment.NewLine, build.Diagnostics.Take(6));
                        throw new InvalidOperationException("Geçerli TIN kazı adası üretilemedi; önceki iyi kazı yüzeyi korunuyor." + (string.IsNullOrWhiteSpace(details) ? string.Empty : Environment.NewLine + details));
                    }
                    // Publishing happens inside the same lock, so tagging and erasing use the
                    // document while it is locked.
                    PublishGeneratedSurfaces(build.Items);
                }

                // The summary runs only after a successful build, so build.Items is non-empty
                // here.
                WriteGradingDiagnostics(sources, model, build);
                LoadTerrainChoices();
            }
            catch (Exception ex)
            {
                AppendLog("[PELNEVIO][KAZI-GRADING][SKIP] " + ex.Message);
                MessageBox.Show(this, "Şevli kazı yüzeyi üretilemedi:\n" + ex.Message,
                    "Şevli Kazı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds an elevation sampler for the engine from the target TIN.
        /// FindElevationAtXY(double, double) is looked up by reflection, and the engine's preview
        /// runs inside an open-close transaction that keeps the surface open while sampling.
        /// </summary>
        private static void BuildDaylightPreview(
            Database db,
            ObjectId surfaceId,
            ExcavationModelEngine engine,
            ExcavationModelResult model,
            ExcavationSettings settings)
        {
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                if (!(tr.GetObject(surfaceId, OpenMode.ForRead, false) is TinSurface surface))
                    throw new InvalidOperationException("Hedef arazi TIN Surface açılamadı.");

                MethodInfo findElevation = surface.GetType().GetMethod(
                    "FindElevationAtXY",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new Type[] { typeof(double), typeof(double) },
                    null);
                if (findElevation == null)
                    throw new InvalidOperationException("TIN Surface FindElevationAtXY API'si bulunamadı.");

                // Any exception from the call, and any null, NaN or infinite result, becomes null,
                // so the engine sees a missing sample instead of an error.
                Func<double, double, double?> sample = delegate(double x, double y)
                {
                    try
                    {
                        object value = findElevation.Invoke(surface, new object[] { x, y });
                        if (value == null) return null;
                        double z = Convert.ToDouble(value);
                        return !double.IsNaN(z) && !double.IsInfinity(z) ? (double?)z : null;
                    }
                    catch
                    {
                        return null;
                    }
                };
                // The sampler uses the surface opened by this transaction, so it is only valid
                // until the transaction ends right after this call.
                engine.BuildDaylightPreview(model, settings, sample);
                tr.Commit();
            }
        }

        /// <summary>
        /// Tags every newly built surface with this generator's project id, the excavation-surface
        /// role and one shared instance id, then erases other surfaces carrying the same project id
        /// and role. Only the latest generated set remains.
        /// </summary>
        private void PublishGeneratedSurfaces(IList<ExcavationTinSurfaceBuilder.BuildItem> items)
        {
            if (items == null || items.Count == 0) return;
            var generatedIds = new HashSet<ObjectId>(items.Select(x => x.SurfaceId));
            // Keeps the low 31 bits of the UTC tick count, so the id is always a non-negative int
            // between 0 and 2147483647.
            int instanceId = (int)(DateTime.UtcNow.Ticks & 0x7fffffff);
            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            // With no new items or no Civil document the method returns before tagging, so old
            // generated surfaces are not erased either.
            if (civilDoc == null) return;

            using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ExcavationTinSurfaceBuilder.BuildItem item in items)
                {
                    if (!(tr.GetObject(item.SurfaceId, OpenMode.ForWrite, false) is TinSurface surface))
                        continue;
                    GeneratedObjectRegistry.Tag(_doc.Database, tr, surface,
                        ExcavationFormationGenerationIdentity.Phase1ProjectId,
                        GeneratedObjectRole.ExcavationSurface, instanceId, "SURFACE", item.SurfaceName, null);
                }

                foreach (ObjectId oldId in civilDoc.GetSurfaceIds())
                {
                    // Surfaces from this build are skipped so the erase pass cannot remove what
                    // was just created.
                    if (generatedIds.Contains(oldId)) continue;
                    var oldSurface = tr.GetObject(oldId, OpenMode.ForRead, false) as TinSurface;
                    if (oldSurface == null) continue;
                    GeneratedObjectTagData tag;
                    if (!GeneratedObjectRegistry.TryReadTag(oldSurface, out tag)) continue;
                    if (tag.ProjectId != ExcavationFormationGenerationIdentity.Phase1ProjectId
                        || tag.Role != GeneratedObjectRole.ExcavationSurface) continue;
                    // An erase failure is logged and the loop continues, so one locked surface
                    // does not block the commit of the tags and other erasures.
                    try
                    {
                        oldSurface.UpgradeOpen();
                        oldSurface.Erase(true);
                    }
                    catch (Exception ex)
                    {
                        AppendLog("[PELNEVIO][KAZI-GRADING][CLEANUP] Eski kazı yüzeyi silinemedi: "
                            + oldSurface.Name + " | " + ex.Message);
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Logs per-group counts, with a missing collection counted as 0. For Step transitions with
        /// a positive plan width it adds the count, minimum and maximum width, followed by at most
        /// 20 diagnostics per group.
        /// </summary>
        private void WritePreTinDiagnostics(ExcavationModelResult model)
        {
            if (model == null) { AppendLog("[PELNEVIO][KAZI-GRADING][MODEL] Model sonucu NULL."); return; }
            AppendLog("[PELNEVIO][KAZI-GRADING][MODEL] InteractionGroups="
                + (model.InteractionGroups == null ? 0 : model.InteractionGroups.Count)
                + " | Groups=" + (model.Groups == null ? 0 : model.Groups.Count));
            if (model.Groups == null) return;
            for (int i = 0; i < model.Groups.Count; i++)
            {
                ExcavationGroupModel group = model.Groups[i];
                if (group == null) continue;
                AppendLog("[PELNEVIO][KAZI-GRADING][MODEL] G=" + i
                    + " | Zones=" + (group.BottomZones == null ? 0 : group.BottomZones.Count)
                    + " | Working=" + (group.CleanWorkingBoundaries == null ? 0 : group.CleanWorkingBoundaries.Count)
                    + " | Daylight=" + (group.DaylightBoundaries == null ? 0 : group.DaylightBoundaries.Count)
                    + " | Composite=" + (group.CompositeDaylightBoundaries == null ? 0 : group.CompositeDaylightBoundaries.Count)
                    + " | Rays=" + (group.CompositeDaylightRays == null ? 0 : group.CompositeDaylightRays.Count));
                if (group.Transitions != null)
                {
                    List<double> stepWidths = group.Transitions
                        .Where(t => t != null
                            && t.Kind == ExcavationTransitionKind.Step
                            && t.StepPlanWidth > 0.0)
                        .Select(t => t.StepPlanWidth)
                        .ToList();
                    if (stepWidths.Count > 0)
                    {
                        // The "0.######" format prints up to six decimals and drops trailing
                        // zeros, so 1.5 is written as 1.5 and 0.25 as 0.25.
                        AppendLog("[PELNEVIO][KAZI-GRADING][MODEL] STEP_WIDTHS | Count=" + stepWidths.Count
                            + " | Min=" + stepWidths.Min().ToString("0.######")
                            + " | Max=" + stepWidths.Max().ToString("0.######"));
                    }
                }
                if (group.Diagnostics != null)
                    foreach (string d in group.Diagnostics.Take(20))
                        AppendLog("[PELNEVIO][KAZI-GRADING][MODEL] " + d);
            }
        }

        /// <summary>
        /// Logs item and diagnostic counts and then at most 40 builder diagnostics; a null result
        /// gets its own line.
        /// </summary>
        private void WriteTinBuildDiagnostics(ExcavationTinSurfaceBuilder.BuildResult build)
        {
            if (build == null) { AppendLog("[PELNEVIO][KAZI-GRADING][TIN] Build sonucu NULL."); return; }
            AppendLog("[PELNEVIO][KAZI-GRADING][TIN] Items=" + (build.Items == null ? 0 : build.Items.Count)
                + " | Diagnostics=" + (build.Diagnostics == null ? 0 : build.Diagnostics.Count));
            if (build.Diagnostics != null)
                foreach (string d in build.Diagnostics.Take(40))
                    AppendLog("[PELNEVIO][KAZI-GRADING][TIN] " + d);
        }

        /// <summary>
        /// Writes the final summary after a successful build. Sources are counted by kind, compared
        /// case-insensitively. A zone counts as a manhole-owned overlap only when it has more than
        /// one source index and its dominant kind is MANHOLE: a zone with sources 2 and 5 and a
        /// MANHOLE dominant kind counts, a single-source zone does not.
        /// </summary>
        private void WriteGradingDiagnostics(
            IList<ExcavationSourceFeatureLine> sources,
            ExcavationModelResult model,
            ExcavationTinSurfaceBuilder.BuildResult build)
        {
            int pipeCount = sources.Count(x => string.Equals(x.SourceKind, "PIPE", StringComparison.OrdinalIgnoreCase));
            int manholeCount = sources.Count(x => string.Equals(x.SourceKind, "MANHOLE", StringComparison.OrdinalIgnoreCase));
            int zoneCount = model.Groups.Sum(g => g.BottomZones == null ? 0 : g.BottomZones.Count);
            int manholeOwnedOverlapCount = model.Groups.Sum(g => g.BottomZones == null ? 0 : g.BottomZones.Count(z =>
                z.SourceIndices != null
                && z.SourceIndices.Count > 1
                && string.Equals(z.DominantSourceKind, "MANHOLE", StringComparison.OrdinalIgnoreCase)));
            int stepCount = model.Groups.Sum(g => g.Transitions == null ? 0 : g.Transitions.Count(x => x.Kind == ExcavationTransitionKind.Step));
            int slopeCount = model.Groups.Sum(g => g.Transitions == null ? 0 : g.Transitions.Count(x => x.Kind == ExcavationTransitionKind.Slope));
            int cleanCount = model.Groups.Sum(g => g.CleanWorkingBoundaries == null ? 0 : g.CleanWorkingBoundaries.Count);
            // Raw and clean counts add up points across every daylight boundary of every group,
            // not the number of boundaries.
            int rawDaylightCount = model.Groups.Sum(g => g.DaylightBoundaries == null ? 0 : g.DaylightBoundaries.Sum(x => x.RawPoints.Count));
            int dayCleanCount = model.Groups.Sum(g => g.DaylightBoundaries == null ? 0 : g.DaylightBoundaries.Sum(x => x.CleanPoints.Count));
            int clipCount = model.Groups.Sum(g => g.DaylightBoundaries == null ? 0 : g.DaylightBoundaries.Sum(x => x.SelfIntersectionClipCount));
            int dayFailCount = model.Groups.Sum(g => g.DaylightBoundaries == null ? 0 : g.DaylightBoundaries.Sum(x => x.FailedSamples));

            AppendLog("[PELNEVIO][KAZI-GRADING][SOURCE] Pipe=" + pipeCount + " | Manhole=" + manholeCount + " | Groups=" + model.InteractionGroups.Count);
            AppendLog("[PELNEVIO][KAZI-GRADING][OWNERSHIP] Zones=" + zoneCount + " | ManholeOwnedOverlap=" + manholeOwnedOverlapCount + " | SLOPE=" + slopeCount + " | STEP=" + stepCount + " | WorkingRings=" + cleanCount);
            AppendLog("[PELNEVIO][KAZI-GRADING][DAYLIGHT] Raw=" + rawDaylightCount + " | Clean=" + dayCleanCount + " | Clips=" + clipCount + " | Failed=" + dayFailCount);
            AppendLog("[PELNEVIO][KAZI-GRADING][TIN] Islands=" + build.Items.Count
                + " | Vertices=" + build.Items.Sum(x => x.VertexCount)
                + " | Breaklines=" + build.Items.Sum(x => x.BreaklineCount)
                + " | Triangles=" + build.Items.Sum(x => x.TriangleCount));
            foreach (string d in build.Diagnostics.Take(12))
                AppendLog("[PELNEVIO][KAZI-GRADING][TIN] " + d);
        }

        /// <summary>
        /// Writes to the log box and echoes the same text to the command line. Blank text is
        /// skipped, and a newline is added only between entries. A failure while echoing is
        /// ignored, so logging to the box always completes.
        /// </summary>
        private void AppendLog(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (_result.TextLength > 0) _result.AppendText(Environment.NewLine);
            _result.AppendText(text);
            try { _doc.Editor.WriteMessage("\n" + text); } catch { }
        }

        /// <summary>
        /// Clearing the selection first means a value missing from the items leaves the combo empty
        /// instead of keeping the previous choice. Items are compared by their text,
        /// case-insensitively, and the first match wins.
        /// </summary>
        private static void SelectCombo(ComboBox combo, string value)
        {
            if (combo == null) return;
            combo.SelectedIndex = -1;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (string.Equals(Convert.ToString(combo.Items[i]), value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        private static void SetValue(NumericUpDown n, double value)
        {
            // Clamps into the control's range before converting: a stored slope of 0 with a
            // minimum of 0.001 becomes 0.001.
            decimal v = (decimal)Math.Max((double)n.Minimum, Math.Min((double)n.Maximum, value));
            n.Value = v;
        }

        /// <summary>
        /// Minimum and Maximum are set before Value, so the initial value is checked against the
        /// final range. Every call here passes 3 decimals, so every field steps by 0.010.
        /// </summary>
        private static NumericUpDown Num(decimal value, decimal min, decimal max, int decimals)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = value,
                DecimalPlaces = decimals,
                Increment = decimals >= 3 ? 0.010M : 0.1M
            };
        }

        /// <summary>
        /// The combo shows each surface by its Name through ToString, while Grading_Click uses Id
        /// to open the chosen surface.
        /// </summary>
        private sealed class SurfaceChoice
        {
            public ObjectId Id { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Name ?? string.Empty; }
        }
    }
}
