namespace dseta {
   internal class Program {
       /// <summary>
       /// Arguments are ignored; the install date is written on the first run only, the last-run date on every run.
       /// </summary>
       private static void Main(string[] args) {
           procRA.Encryption.WriteDateInstalled();
           procRA.Encryption.WriteDateLastRun();
        }
    }
}
