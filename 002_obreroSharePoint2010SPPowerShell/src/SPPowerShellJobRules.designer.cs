namespace obrero.SharePoint2010.SPPowerShellTimerJob
{
	public enum Schedule : int
	{
		
		None = 0,
		
		Invalid = 1,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="Hourly")]
		Hourly = 2,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="Daily")]
		Daily = 4,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="Weekly")]
		Weekly = 8,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="Monthly")]
		Monthly = 16,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="OnDemandOnly")]
		OnDemandOnly = 32,
	}
	
	public enum Scope : int
	{
		
		None = 0,
		
		Invalid = 1,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="All Servers")]
		AllServers = 2,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="Any Server")]
		AnyServer = 4,
	}
	
	public enum Severity : int
	{
		
		None = 0,
		
		Invalid = 1,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="1 - Error")]
		_1Error = 2,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="2 - Warning")]
		_2Warning = 4,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="3 - Information")]
		_3Information = 8,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="4 - Success")]
		_4Success = 16,
		
		[Microsoft.SharePoint.Linq.ChoiceAttribute(Value="0 - Rule Execution Failure")]
		_0RuleExecutionFailure = 32,
	}
}
#pragma warning restore 1591
