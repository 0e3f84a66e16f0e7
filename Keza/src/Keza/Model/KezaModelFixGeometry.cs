namespace Keza.Model
{
}
