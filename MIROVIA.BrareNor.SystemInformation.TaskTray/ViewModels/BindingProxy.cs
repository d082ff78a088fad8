/*
 * Wraps one value of type T in a get/set property; the parameterless constructor leaves Value as
 * default(T) until it is set.
 */
namespace MIROVIA.BrareNor.SystemInformation.TaskTray.ViewModels
{
    public class BindingProxy<T>
    {
        public BindingProxy()
        { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="value">値</param>
        public BindingProxy(T value)
        {
            this.Value = value;
        }

        public T Value
        {
            get;
            set;
        }
    }
}
