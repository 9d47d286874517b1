/*
 * Opens the save, VIN, area and live operation windows directly and drives each one through its
 * own controls. Ui.Drive runs the given steps in order on a modal dialog, gathering the notices it
 * raises, and returns its DialogResult. Private lists are read by reflection where the window
 * shows nothing else to check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Welvetro;
using Xunit;

namespace Tests
{
    // The save, VIN, area and operation windows, each doing its job through its own code.
    [Collection("Dialogs")]
    public class WindowDialogTests
    {
        [Fact]
        public void SaveReadDialogRefusesBadNamesAndReturnsTheChoice()
        {
            var notices = new List<string>();
            using (var d = new SaveReadDialog(EcuFamily.ById(EcuFamilyId.Ems24), EcuArea.Micro, "", "/tmp/reads", "YV2RT40C1KA850111", null))
            {
                var boxes = Ui.All(d).OfType<SaveReadDialog.FrameInput>().ToList();   // name, folder, plate, vin, engine, customer
                Button save = Ui.Find<Button>(d, "Save");
                // Three attempts: no name gives one notice, "a/b" another, and the third, with a
                // padded name, a plate and the KT200 box ticked, closes the dialog with OK.
                var result = Ui.Drive(d, notices,
                    () => save.PerformClick(),
                    () => { boxes[0].Value = "a/b"; save.PerformClick(); },
                    () => { boxes[0].Value = " VP382375 "; boxes[2].Value = "AB 123"; Ui.Find<CheckBox>(d).Checked = true; save.PerformClick(); });
                Assert.Equal(DialogResult.OK, result);
                Assert.Equal(2, notices.Count);
                Assert.Contains("Enter a file name.", notices[0]);
                Assert.Contains("not allowed", notices[1]);
                // Blanks around the name are trimmed.
                Assert.Equal("VP382375", d.FileBaseName);
                Assert.Equal("/tmp/reads", d.SaveFolder);
                Assert.Equal("AB 123", d.Vehicle.Plate);
                // The VIN comes from the constructor argument, since no step changes it.
                Assert.Equal("YV2RT40C1KA850111", d.Vehicle.Vin);
                // Ticking the single check box sets both Kt200Chosen and AlsoKt200.
                Assert.True(d.Kt200Chosen && d.AlsoKt200);
            }
        }

        [Fact]
        public void VinInfoDialogDecodesATypedVinAndShowsTheErrorForAWrongOne()
        {
            using (var d = new VinInfoDialog(""))
            {
                d.Show();
                Application.DoEvents();
                var strip = Ui.Find<VinStrip>(d);
                var labels = strip.Parent.Controls.OfType<Label>().ToList();   // headline, message
                var truck = Ui.Find<TruckView>(d);
                var rows = typeof(TruckView).GetField("rows", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Lowercase letters and a hyphen are accepted; the strip shows the 17 characters
                // in uppercase without the hyphen.
                Ui.Find<TextBox>(d).Text = "yv2-rt40c1ka850111";
                Ui.Find<Button>(d, "Read").PerformClick();
                Assert.Equal("YV2RT40C1KA850111", strip.Vin);
                // The headline is the truck text VinInfoDialog.TruckOf gives for the same VIN.
                Assert.Equal(VinInfoDialog.TruckOf("YV2RT40C1KA850111"), labels[0].Text);
                // The private rows list of the TruckView holds 8 decoded rows.
                Assert.Equal(8, ((List<VinDecoder.Row>)rows.GetValue(truck)).Count);
                // 16 characters: the headline turns to the error, the message names the count and
                // the rows are cleared to null.
                Ui.Find<TextBox>(d).Text = "YV2RT40C1KA85011";
                Ui.Find<Button>(d, "Read").PerformClick();
                Assert.Equal("Cannot read this number", labels[0].Text);
                Assert.Contains("this one has 16", labels[1].Text);
                Assert.Null(rows.GetValue(truck));
            }
        }

        [Fact]
        public void AreaDialogReturnsTheChosenArea()
        {
            using (var d = new AreaDialog(EcuFamily.ById(EcuFamilyId.Ems24), true))
            {
                // Clicking the EEPROM tile closes the dialog with OK and sets Area.
                Assert.Equal(DialogResult.OK, Ui.Drive(d, new List<string>(), () => Ui.Find<TileButton>(d, "EEPROM").PerformClick()));
                Assert.Equal(EcuArea.Eeprom, d.Area);
            }
        }

        [Fact]
        public void LiveOperationWindowGoesFromStagesToItsEnd()
        {
            using (var w = new LiveOperationWindow("EMS2.4 · Read · MICRO", "EMS2.4 · Read · MICRO", delegate { }))
            {
                w.Show();
                // The three labels are taken in control order: stage, info, notice.
                var labels = Ui.Find<OpView>(w).Controls.OfType<Label>().ToList();   // stage, info, notice
                w.SetStage("Reading");
                // A progress of 40 shows in the info label as "40 %".
                w.SetProgress(40, false);
                Assert.Equal("Reading", labels[0].Text);
                Assert.StartsWith("40 %", labels[1].Text);
                // A note starting ">>> NOW BY HAND" sets the HandNow notice.
                w.Note(">>> NOW BY HAND: switch the ECU OFF");
                Assert.Equal(OpNotice.HandNow, labels[2].Text);
                w.Note("ERROR: never entered boot mode");
                // After an ERROR note about boot mode, a failed Finish shows Failed and the
                // NoAnswer notice.
                w.Finish(false, false, null);
                Assert.Equal("Failed", labels[0].Text);
                Assert.Equal(OpNotice.NoAnswer, labels[2].Text);
            }
            using (var w = new LiveOperationWindow("EMS2.4 · Write · MICRO", "EMS2.4 · Write · MICRO", delegate { }))
            {
                w.Show();
                var labels = Ui.Find<OpView>(w).Controls.OfType<Label>().ToList();
                // The completed-write note gives the WriteOk notice once Finish reports success.
                w.Note("MICRO: Write operation completed successfully");
                // A duration note is shortened to "Duration: " and its time in the info label.
                w.Note("Duration of the operation: 00:02:10");
                w.Finish(true, false, null);
                Assert.Equal("Finished", labels[0].Text);
                Assert.Equal(OpNotice.WriteOk, labels[2].Text);
                Assert.Equal("Duration: 00:02:10", labels[1].Text);
            }
        }
    }
}
