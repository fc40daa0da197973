using System;
using System.IO;
using System.Text;
using System.Threading;

namespace WinTail {
   /// <summary>
   /// Watches a log file and hands each addition to MoreData once. Start hands over the file's
   /// present text before it returns, then the additions from a worker thread as the file grows.
   /// </summary>
   public class Tail {
      public delegate void MoreDataHandler(object tailObject, string newData);
      public event MoreDataHandler MoreData;

      // A new name takes effect at the next Start.
      public string filename;
      // The watch that Start began; Stop ends it.
      private Watch mWatch;

      private class Watch {
         public volatile bool Stopped;
         public string Filename;
         public long Position;
      }

      public Tail(string filename){
         this.filename = filename;
      }

      public void Start(){
         Stop();
         Watch watch = new Watch();
         watch.Filename = filename;
         mWatch = watch;
         HandOn(watch);
         Thread worker = new Thread(() => {
            while (!watch.Stopped){
               Thread.Sleep(250);
               HandOn(watch);
            }
         });
         worker.IsBackground = true;
         worker.Start();
      }

      public void Stop(){
         if (mWatch != null){
            mWatch.Stopped = true;
         }
      }

      /// <summary>
      /// Reads what was added since the last read; a file that is not there yet gives nothing.
      /// </summary>
      private void HandOn(Watch watch){
         if (!File.Exists(watch.Filename)){
            return;
         }
         string newData;
         using (FileStream stream = new FileStream(watch.Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)){
            stream.Seek(watch.Position, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length - watch.Position];
            int count = stream.Read(bytes, 0, bytes.Length);
            watch.Position += count;
            newData = Encoding.Default.GetString(bytes, 0, count);
         }
         MoreDataHandler handler = MoreData;
         if (newData.Length > 0 && !watch.Stopped && handler != null){
            handler(this, newData);
         }
      }
   }
}
