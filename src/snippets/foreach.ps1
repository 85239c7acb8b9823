foreach ($item in $collection)
{
    
}
