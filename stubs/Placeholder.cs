namespace Gnomic
{
}
