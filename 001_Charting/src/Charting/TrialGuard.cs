/*
 * Decides whether a time-limited build may still run. The expiry comes from an assembly metadata
 * entry parsed as a UTC date, and the build stays usable through that whole day. CheckStatus
 * returns null when running is allowed and a message otherwise. On success it records the latest
 * UTC tick count seen in a nine-byte stamp file, so a later run whose clock is more than six hours
 * behind that stamp is refused. CreateMessageWindow builds a fixed-width dialog to show such a
 * message.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Globalization;
using System.Reflection;
using App.Resources;

namespace Charting {
    public static class TrialGuard {
        static readonly byte[] StampKey=new byte[]{0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00};
        public static DateTime? ExpiryDate {
            get {
                // A missing metadata entry, or a value that does not match the format, gives null.
                if(!DateTime.TryParseExact(typeof(TrialGuard).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attr => attr.Key == StringTable.aCF())?.Value, StringTable.Cn(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime expiry)) return null;
                // Returns the day after the stored date, so for a stored date D, CheckStatus
                // allows runs until D+1 at 00:00 UTC.
                return expiry.AddDays(1);
            }
        }
        public static DateTime? GetExpiryDate() => ExpiryDate;
        static string StampPath => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), StringTable.ai(), StringTable.CO());
        public static string CheckStatus() {
            DateTime? expiry=ExpiryDate;
            // A missing or unreadable expiry is not treated as unlimited: a message is returned.
            if(expiry==null) return StringTable.Co();
            DateTime now=DateTime.UtcNow;
            long lastSeen=0;
            try { if(System.IO.File.Exists(StampPath)) lastSeen=ReadStamp(System.IO.File.ReadAllBytes(StampPath)); } catch {}
            // Example: if the stamp holds 12:00 UTC, a clock reading 05:59 the same day is
            // refused, and 06:00 is allowed.
            if(lastSeen>0&&now.Ticks<lastSeen-TimeSpan.FromHours(6).Ticks) return StringTable.CP();
            // The message shows the stored date, which removes the extra day added in ExpiryDate.
            if(now>=expiry) return StringTable.Cp()+expiry.Value.AddDays(-1).ToString(StringTable.CQ())+StringTable.Cq();
            // Math.Max stops the stamp from moving backwards when the clock is earlier than the
            // stamp but still inside the six-hour allowance.
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StampPath)); System.IO.File.WriteAllBytes(StampPath, WriteStamp(Math.Max(lastSeen, now.Ticks))); } catch {}
            return null;
        }
        static byte[] WriteStamp(long ticks) {
            byte[] raw=BitConverter.GetBytes(ticks);
            byte[] data=new byte[9];
            for(int i=0;i<8;i++) data[i]=(byte)(raw[i]^StampKey[i]);
            // The ninth byte is a check value: 0x5C XORed with each of the eight tick bytes.
            data[8]=(byte)raw.Aggregate(0x5C,(acc,value)=>acc^value);
            return data;
        }
        static long ReadStamp(byte[] data) {
            // A stamp of the wrong length, or one with a bad check byte, reads as
            // 0x3FFFFFFFFFFFFFFF. That is larger than any DateTime tick count, so CheckStatus
            // refuses to run.
            if(data.Length!=9) return 0x3FFFFFFFFFFFFFFF;
            byte[] raw=new byte[8];
            for(int i=0;i<8;i++) raw[i]=(byte)(data[i]^StampKey[i]);
            if(data[8]!=(byte)raw.Aggregate(0x5C,(acc,value)=>acc^value)) return 0x3FFFFFFFFFFFFFFF;
            return BitConverter.ToInt64(raw);
        }
        public static Window CreateMessageWindow(string message) {
            Button okButton=new Button { Content= StringTable.CR(), Classes={StringTable.U() }, HorizontalAlignment=HorizontalAlignment.Right };
            Window window=new Window {Title=StringTable.Cr(), Width=460, SizeToContent=SizeToContent.Height, CanResize=false, WindowStartupLocation=WindowStartupLocation.CenterScreen, Background=Theme.Panel };
            StackPanel panel=new StackPanel {Margin=new Thickness(28,26), Spacing=14 };
            panel.Children.Add(new TextBlock { Text =StringTable.CS(), FontSize=20, FontWeight=FontWeight.Bold });
            panel.Children.Add(new TextBlock { Text =message, TextWrapping=TextWrapping.Wrap, Foreground=Theme.Dim, FontSize=13, LineHeight=20 });
            panel.Children.Add(okButton);
            window.Content=panel;
            okButton.Click+=(_,__)=>window.Close();
            return window;
        }
    }
}
