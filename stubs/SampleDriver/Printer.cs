// Stand-in for a printer vendor's driver assembly, which is not to be had here: belvavia loads it
// from the driver folder and calls it as it would the vendor's.
namespace SampleDriver {
    
    public class Printer {
        private string m_name;
        
        public Printer() : this("Printer") {
        }
        
        public Printer(string name) {
            m_name = name;
        }
        
        public string Describe(string paper) {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager("SampleDriver.Strings", typeof(Printer).Assembly);
            return m_name + ": " + resources.GetString("Paper") + " " + paper;
        }
        
        public void Feed() {
        }
        
        public void Feed(int sheets) {
        }
    }
}
