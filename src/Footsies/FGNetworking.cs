namespace Footsies.FGNetworking
{
    // KeyConfigController and LogoChanger import this namespace but use nothing from it.
}
