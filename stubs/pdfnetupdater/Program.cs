// Stand-in for the maker's updater, updater\pdfnetupdater.exe, which PDF.NET starts on every close
// (MainWindow.MenuCommands.cs Window_Closing). It checks nothing, downloads nothing and exits with 0.
return 0;
