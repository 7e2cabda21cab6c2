import { useEffect, useRef, useState } from 'react'
import { focusFirst, keypad } from './keypad'

const items = ['First', 'Second', 'Third']

// The widget: a list to choose from, an options menu on the left soft key, back on the right.
function App() {
  const list = useRef<HTMLElement>(null)
  const menu = useRef<HTMLDivElement>(null)
  const [menuOpen, setMenuOpen] = useState(false)
  const [status, setStatus] = useState('Choose with the D-pad.')
  const open = useRef(menuOpen)
  open.current = menuOpen

  useEffect(() => keypad({
    root: () => (open.current ? menu.current : list.current) ?? document.body,
    onMenu: () => setMenuOpen(!open.current),
    onBack: () => {
      if (!open.current) return false
      setMenuOpen(false)
      return true
    },
  }), [])

  useEffect(() => focusFirst((menuOpen ? menu.current : list.current) ?? document.body), [menuOpen])

  return (
    <>
      <header><h1>__TITLE__</h1></header>
      <main ref={list}>
        {items.map(item => <button key={item} onClick={() => setStatus(`You chose ${item}.`)}>{item}</button>)}
        <p className="status">{status}</p>
      </main>
      {menuOpen && (
        <div className="menu" ref={menu}>
          <button onClick={() => { setStatus('__TITLE__, a Cloud Phone widget.'); setMenuOpen(false) }}>About</button>
        </div>
      )}
      <footer className="softkeys"><span>Options</span><span>Select</span><span>Back</span></footer>
    </>
  )
}

export default App
