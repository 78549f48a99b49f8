# Stands in for an SCVMM server reached by PowerShell remoting: it answers the wire of the
# remoting client in stubs/System.Management.Automation. Each POST to /wsman/ carries Basic
# credentials and a JSON array of commands, {"Text", "IsScript"}, which run as one pipeline on the
# module virtualmachinemanager.psm1 and the inventory in inventory.json; the answer is the
# pipeline's output as a JSON array of strings.
param([int] $Port = 5985)

$inventoryText = Get-Content -Raw -Path (Join-Path $PSScriptRoot 'inventory.json')
$account = ($inventoryText | ConvertFrom-Json).Account

$state = [initialsessionstate]::CreateDefault2()
$state.ImportPSModule((Join-Path $PSScriptRoot 'virtualmachinemanager.psm1'))
$state.Variables.Add([System.Management.Automation.Runspaces.SessionStateVariableEntry]::new('Inventory', $inventoryText, 'The inventory of this server, as JSON'))

$listener = [System.Net.HttpListener]::new()
$listener.Prefixes.Add("http://+:$Port/wsman/")
$listener.AuthenticationSchemes = [System.Net.AuthenticationSchemes]::Basic
$listener.Start()
Write-Host "Listening on port $Port"

while ($listener.IsListening)
{
    $context = $listener.GetContext()
    $identity = $context.User.Identity
    if ($identity.Name -ne $account.UserName -or $identity.Password -cne $account.Password)
    {
        $status = 401
        $answer = 'Access is denied.'
    }
    else
    {
        $commands = @([System.IO.StreamReader]::new($context.Request.InputStream).ReadToEnd() | ConvertFrom-Json)
        $status = 200
        $answer = '[]'
        if ($commands.Count -gt 0)
        {
            $powershell = [powershell]::Create($state)
            foreach ($command in $commands)
            {
                if ($command.IsScript)
                {
                    [void] $powershell.AddScript($command.Text)
                }
                else
                {
                    [void] $powershell.AddCommand($command.Text)
                }
            }
            try
            {
                # A Windows server answers its lines with "\r\n".
                $output = @($powershell.Invoke() | ForEach-Object { "$_".Replace("`n", "`r`n") })
                $answer = ConvertTo-Json -InputObject $output -Compress
            }
            catch
            {
                $status = 500
                $answer = $_.Exception.InnerException.Message
            }
            finally
            {
                $powershell.Dispose()
            }
        }
    }
    $bytes = [System.Text.Encoding]::UTF8.GetBytes($answer)
    $context.Response.StatusCode = $status
    $context.Response.OutputStream.Write($bytes, 0, $bytes.Length)
    $context.Response.Close()
}
