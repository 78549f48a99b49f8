# Stands in for an SCVMM server: the VMM cmdlets that the sensor's scripts call, answered from the
# inventory that server.ps1 holds in $Inventory, and Format-List with the layout of Windows
# PowerShell 5.1.

# Objects made anew at each call, so that what a pipeline adds to them is not kept.
function Get-Inventory
{
    $Inventory | ConvertFrom-Json
}

function Get-SCVMMServer
{
    param([Parameter(Position = 0)] [string] $ComputerName)
    [pscustomobject]@{ Name = $ComputerName }
}

Set-Alias Get-VMMServer Get-SCVMMServer

function Get-VM
{
    param([guid] $ID, $VMHost)
    $vms = (Get-Inventory).VMs
    if ($PSBoundParameters.ContainsKey('ID'))
    {
        $vms = $vms | Where-Object { [guid] $_.ID -eq $ID }
    }
    if ($VMHost)
    {
        $vms = $vms | Where-Object HostName -eq $VMHost.FullyQualifiedDomainName
    }
    $vms
}

function Get-VMHost
{
    param([guid] $ID)
    $hosts = (Get-Inventory).Hosts
    if ($PSBoundParameters.ContainsKey('ID'))
    {
        $hosts = $hosts | Where-Object { [guid] $_.ID -eq $ID }
    }
    $hosts
}

function Get-VMHostVolume
{
    param([Parameter(Position = 0)] [string] $Name, [string] $VMHost)
    $owner = (Get-Inventory).Hosts | Where-Object { $_.Name -eq $VMHost -or $_.FullyQualifiedDomainName -eq $VMHost }
    $owner.DiskVolumes | Where-Object Name -eq $Name
}

# Two empty lines, each object's properties as "Name : value" with the names padded to the
# longest, one empty line between objects and three after the last; nothing without input.
function Format-List
{
    param([Parameter(Position = 0)] [string[]] $Property, [Parameter(ValueFromPipeline = $true)] $InputObject)
    begin
    {
        $objects = [System.Collections.Generic.List[object]]::new()
    }
    process
    {
        $objects.Add($InputObject)
    }
    end
    {
        if ($objects.Count -eq 0)
        {
            return
        }
        $width = ($Property | Measure-Object -Property Length -Maximum).Maximum
        '', ''
        for ($i = 0; $i -lt $objects.Count; $i++)
        {
            if ($i -gt 0)
            {
                ''
            }
            foreach ($name in $Property)
            {
                '{0} : {1}' -f $name.PadRight($width), $objects[$i].$name
            }
        }
        '', '', ''
    }
}

Export-ModuleMember -Function Get-SCVMMServer, Get-VM, Get-VMHost, Get-VMHostVolume, Format-List -Alias Get-VMMServer
