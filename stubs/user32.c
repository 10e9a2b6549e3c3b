/*
 * Stand-in for Windows' user32.dll, used off Windows only. It holds the one call the library
 * makes: FindWindow. The Windows debug viewer does not exist on this machine, so no window is
 * ever found and a null handle is returned; the library then drops viewer output as it does
 * when the viewer is not open. Built by user32.targets as user32.dll.so; nothing built is
 * committed.
 */
void *FindWindow( const char *className, const char *title )
{
	(void)className;
	(void)title;
	return 0;
}
