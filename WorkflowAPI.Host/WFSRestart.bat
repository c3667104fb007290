@echo off
rem Restarts the WorkflowService service; ChekTimer runs it from the program folder.
net stop WorkflowService
net start WorkflowService
