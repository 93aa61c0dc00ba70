/* Stand-in for Windows' shell32.dll: the one call that the launcher makes. There is no taskbar here
   to group windows by the id, so it is accepted with S_OK. Built as stubs/bin/shell32.dll. */
int SetCurrentProcessExplicitAppUserModelID(const unsigned short *id)
{
    return 0;
}
