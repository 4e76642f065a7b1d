/* Stand-in for Windows' winmm.dll: the two timer functions that TimerService imports. Linux timers
   need no change of period, so both report success (TIMERR_NOERROR). The build compiles this into
   libwinmm.dll.so, the name under which .NET finds "winmm.dll". */
unsigned int timeBeginPeriod(unsigned int period) { (void) period; return 0; }
unsigned int timeEndPeriod(unsigned int period) { (void) period; return 0; }
