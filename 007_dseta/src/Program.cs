namespace dseta {
   internal class Program {
       /// <summary>
       /// Arguments are ignored; both dates are written on every run.
       /// </summary>
       private static void Main(string[] args) {
           procRA.Encryption.WriteDateInstalled();
           procRA.Encryption.WriteDateLastRun();
        }
    }
}
