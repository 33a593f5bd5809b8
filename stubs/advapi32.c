/* Stand-in for the Windows advapi32.dll off Windows: the service control manager is mono-service,
   so SetServiceStatus has nobody to tell and answers TRUE. */
int SetServiceStatus(void *handle, void *status)
{
	return 1;
}
